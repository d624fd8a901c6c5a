/*
 * User fields for a report, assigned directly from the constructor arguments.
 */
using System.Collections.Generic;

namespace quariNia.ReportElement
{
    public class ReportUserDetails
    {
        internal ReportUserDetails() { }

        public ReportUserDetails(string aUserID, string aUserName, string aUserEmail, IDictionary<string, string> aUserOptions)
        {
            UserID = aUserID;
            UserName = aUserName;
            UserEmail = aUserEmail;
            // The options dictionary is stored by reference, so changes made to it before
            // serialisation show up in the report.
            UserOptions = aUserOptions;
        }

        public string UserID { get; set; }
        public string UserName { get; set; }
        public string UserEmail { get; set; }
        public IDictionary<string, string> UserOptions { get; set; }
    }
}
