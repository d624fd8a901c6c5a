/*
 * Writes each report's JSON to a new file named after the product in local application storage. It
 * blocks until the write finishes and returns whether the write succeeded.
 */
using System;
using System.Diagnostics;
using quariNia.Interfaces;
using ohLog;
using CyreTro.Xen;

namespace quariNia.Services
{
    internal class DiskService : IReportingService
    {
        private readonly ILog log;
        private readonly string product;
        private readonly IFileSystem fileSystem;

        public DiskService(ILog log, IFileSystem fileSystem, string product)
        {
            this.log = log;
            this.product = product;
            this.fileSystem = fileSystem;
        }

        public EReportingService ServiceType => EReportingService.Disk;

        public bool OnException(Exception exception, ISystemReport crashReport)
        {
            var crashSuccess = false;

            // Serialisation runs outside the try, so a ToJson failure escapes to the catch in
            // ProcessReport.
            var report = crashReport.ToJson();

            try
            {
                var attached = Debugger.IsAttached;
            }
            catch
            {

            }

            try
            {
                fileSystem.CreateLocalApplicationStorage()
                    .Result.CreateFileAsync($"{product}.crash", EFileSystemCollisionOption.GenerateUniqueName, default)
                    .Result.WriteAllTextAsync(report).Wait();
                crashSuccess = true;
            }
            catch (AggregateException ae)
            {
                // Marks every inner exception as handled, so storage failures are swallowed and
                // the method returns false; exceptions other than AggregateException still
                // propagate.
                ae.Handle((e) => { return true; });
            }

            return crashSuccess;
        }
    }
}
