/*
 * Event data that wraps one KeyPairInformation. The constructor sets it and the get-only Key
 * property returns it.
 */
using System;

namespace CalvoRia.Pgp.Storage
{
    public class KeyEventArgs : EventArgs
    {
        private KeyPairInformation kp;

        public KeyEventArgs(KeyPairInformation key)
        {
            this.kp = key;
        }

        public KeyPairInformation Key
        {
            get
            {
                return this.kp;
            }
        }
    }
}
