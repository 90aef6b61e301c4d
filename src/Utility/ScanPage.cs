/*
 * Component that collects scanner names from native callbacks. scannerListDelegate wraps
 * GetProbedDeviceFnc, so passing it to CPAPIListProbedDevice makes each callback decode a UTF-16
 * name from the given address and append it to ScannerList. Both constructors create the delegate
 * after InitializeComponent, and the container overload also registers the component so the
 * container disposes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CP3APIDotNet.Utility
{
    public class ScanPage : Component
    {
        public ScannerListDelegate scannerListDelegate;
        public List<String> ScannerList
        {
            get { return this._scannerList; }
            set { _scannerList = value; }
        }
        public int EventResult
        {
            get { return this._result; }
            set { _result = value; }
        }

        private List<String> _scannerList = new List<String>();
        private int _result = 0;
        private IContainer components = null;

        public ScanPage()
        {
            InitializeComponent();
            scannerListDelegate = new ScannerListDelegate(GetProbedDeviceFnc);
        }

        public ScanPage(IContainer container)
        {
            container.Add(this);
            InitializeComponent();
            scannerListDelegate = new ScannerListDelegate(GetProbedDeviceFnc);
        }

        public void GetProbedDeviceFnc(int lParam)
        {
            // コールバック関数
            String name = CP3APIUtil.GetStringFromMemory(lParam);
            // The list is never cleared here, so repeated listings accumulate names, duplicates
            // included.
            ScannerList.Add(name);
            return;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
