/*
 * Stores the time of the last sent crash report, which ShouldSend reads and updates.
 */
using System;
namespace quariNia.Interfaces
{

    public interface IPersistence
    {
        DateTime LastCrashDateTime { get; set; }
    }
}
