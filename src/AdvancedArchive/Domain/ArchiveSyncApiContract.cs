/*
 * Turns a failed sync API result dictionary into one user-facing message. ResultCode selects a
 * fixed text, and unknown codes fall back to checks on Description and HttpStatus. An HTTP status
 * number and an incident id are appended when present.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace talrorix.AdvancedArchive.Domain
{
    public static class ArchiveSyncApiContract
    {
        public static string Failure(IDictionary<string, object> result)
        {
            var code = Text(result, "ResultCode");
            var description = Text(result, "Description");
            string message;
            switch (code)
            {
                case "BAD_REQUEST":
                    message = "  ";
                    break;
                case "UNAUTHORIZED":
                    message = "   ";
                    break;
                case "USER_NOT_FOUND":
                    message = "    ";
                    break;
                case "ACCOUNT_LOCKED":
                    message = "  ";
                    break;
                case "MISSING_DATA":
                    message = "   ";
                    break;
                case "MAX_DEVICES_EXECEEDED":
                    message = "  ";
                    break;
                case "DUPLICATE_DEVICE":
                    message = "   ";
                    break;
                default:
                    // The first match wins. REQUEST_FAILED is read from ResultCode and
                    // TOKEN_EXPIRED from HttpStatus, while the other keys come from Description.
                    message = description == "SERVER_NOT_READY" ? "   " : description == "LOCAL_DATA_TRANSFER_DISABLED" ? "     " : description == "CLOUD_SERVICE_ERROR" || code == "REQUEST_FAILED"
                        ? " "
                        : description == "INVALID_JWT_TOKEN" || Text(result, "HttpStatus") == "TOKEN_EXPIRED" ? "   "
                        : description == "INVALID_REQUEST_TIMESTAMP" ? "   "
                        : description == "OUT_OF_SCOPE" ? "    "
                        : "   ";
                    break;
            }

            var incident = String.Empty;
            object detailsText;
            Guid incidentId;
            // Details must be an IDictionary<string, object>. Any other value makes the cast null
            // and the Guid parse fail, so no incident is appended.
            if (result != null && result.TryGetValue("Details", out detailsText) && Guid.TryParse(Text(detailsText as IDictionary<string, object>, "IncidentId"), out incidentId)) incident = " :" + incidentId.ToString("D");
            var number = 0;
            // A numeric Description in 100..599 counts as a status: "503" appends 503 and a
            // closing parenthesis, while "42" adds nothing.
            var status = Int32.TryParse(description, out number) && number >= 100 && number <= 599 ? " " + number + ")" : String.Empty;
            return message + status + incident;
        }

        /// <summary>
        /// A null dictionary, a missing key or a null value all give an empty string, so a null
        /// result falls to the default message with no suffixes.
        /// </summary>
        private static String Text(IDictionary<String, Object> d, String k) { Object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : String.Empty; }
    }
}
