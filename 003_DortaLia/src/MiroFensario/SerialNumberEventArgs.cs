/*
 * Event data that carries one serial number string. The constructor sets it, and the SerialNumber
 * property can read or replace it later.
 */
using System;


namespace MiroFensario
{
    class SerialNumberEventArgs : EventArgs
    {
        private string _SerialNumber;
        public string SerialNumber
        {
            get
            {
                return _SerialNumber;
            }
            set
            {
                this._SerialNumber = value;
            }
        }

        public SerialNumberEventArgs(string serialNumber)
        {
            this.SerialNumber = serialNumber;
        }
    }
}
