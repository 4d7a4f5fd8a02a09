/*
 * Exception for a device that fails a type check, carrying the reason (wrong model version or
 * wrong project id) and the firmware version.
 */
using System;

class InvalidDeviceTypeException : Exception
{
    public InvalidDeviceTypeException(string message) : base(message)    {    }

    public ReasonType Reason { get; set; }
    public string FirmwareVersion { get; set; }

    public enum ReasonType
    {
        WrongModelVersion,
        WrongProjectId,
    }
}
