/*
 * Turns an exception into text fields for a report: the full ToString as the stack, the innermost
 * exception's invariant stack as the callsite, hashes of both, and the message, type and source
 * position. Any failure while reading is swallowed. Fixed placeholder strings then fill whichever
 * stack, callsite or checksum field is still empty, so those four are never null.
 */
using System;
using ohLog;
using CyreTro.Xen;

namespace quariNia.ReportElement
{
    public class ReportExceptionDetails
    {
        public string SourceFile { get; set; }
        public uint SourceLineNumber { get; set; }
        public string Callsite { get; set; }
        public string CallsiteChecksum { get; set; }
        public string ExceptionType { get; set; }
        public string Message { get; set; }

        public string LocalisedStack { get; set; }
        public string LocalisedStackChecksum { get; set; }

        internal ReportExceptionDetails()
        {
        }

        public ReportExceptionDetails(IExceptionFormatter aExceptionFormatter, ICryptographyUtilities aCryptographyUtilities, Exception aException)
        {
            if (aException != null)
            {
                try
                {
                    LocalisedStack = aException.ToString();

                    if (string.IsNullOrEmpty(LocalisedStack))
                    {
                        LocalisedStack = "No Stackframes";
                    }

                    // The checksum covers the whole ToString text, so a changed message gives a
                    // different value.
                    LocalisedStackChecksum = aCryptographyUtilities.CalculateHash(LocalisedStack);

                    var baseException = aException.GetBaseException();

                    if (baseException == null)
                    {
                        baseException = aException;
                    }

                    // The callsite comes from the innermost exception, so wrapped exceptions with
                    // the same root stack share a callsite and checksum; for example, frames "A"
                    // and "B" are joined to "A\nB" before hashing.
                    Callsite = string.Join("\n", aExceptionFormatter.GetInvariantStackTrace(baseException, false));

                    if (string.IsNullOrEmpty(Callsite))
                    {
                        Callsite = "No Callsite";
                    }

                    CallsiteChecksum = aCryptographyUtilities.CalculateHash(Callsite);

                    Message = aException.Message;

                    ExceptionType = aException.GetType().ToString();

                    // Source file and line come from the outer exception, not from the base
                    // exception used for the callsite.
                    SourceFile = aExceptionFormatter.GetSourceFile(aException);
                    SourceLineNumber = aExceptionFormatter.GetFileLineNumber(aException);
                }
                catch (Exception e)
                {
                    // Only a failure before LocalisedStack was set records the error text here. A
                    // later failure keeps the real stack, and the defaults below fill the
                    // remaining fields.
                    if (string.IsNullOrEmpty(LocalisedStack))
                    {
                        LocalisedStack = $"Error getting exception details: {e}";
                    }
                }
            }

            //Fill in into report if there are no details
            if (string.IsNullOrEmpty(Callsite))
            {
                Callsite = "No exception present";
            }

            if (string.IsNullOrEmpty(CallsiteChecksum))
            {
                CallsiteChecksum = "Unknown";
            }

            if (string.IsNullOrEmpty(LocalisedStack))
            {
                LocalisedStack = "No exception present";
            }

            if (string.IsNullOrEmpty(LocalisedStackChecksum))
            {
                LocalisedStackChecksum = "Unknown";
            }
        }
    }
}
