/*
 * Exception that carries a flasher return code along with its message, so handlers can inspect why
 * an upgrade failed.
 */
using Landezo.Types;
using System;

namespace Landezo.Models
{
    class FirmwareUpgradeException : Exception
    {
        public FirmwareUpgradeException(string message, KBusFlasherTypes.ReturnCode code ) : base(message)
        {
            KbusFlasherCode = code;
        }

        public KBusFlasherTypes.ReturnCode KbusFlasherCode { get; private set; }
    }
}
