/*
 * Holds the result codes that WriteBytes returns to its callers.
 */
using System;
namespace TELVAREX
{
    public class IPC
    {
        public enum IPCErrorCodes
        {
            SUCCESS,
            QUEUEFULL,
            DATATOOLARGE,
            EXCEPTIONCHECKSTATUS
        }
    }
}
