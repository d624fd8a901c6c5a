/*
 * Defines the contract each reporting service implements, and the service kinds CrashReport uses
 * to keep one service per kind.
 */
using System;
using quariNia.Interfaces;

namespace quariNia
{
    public enum EReportingService
    {
        Disk,
        Peldevio,
        AppCenter
    }

    internal interface IReportingService
    {
        EReportingService ServiceType { get; }

        bool OnException(Exception exception, ISystemReport crashReport);
    }
}
