/*
 * Formats an error report from the ad's Pub and Adspace values and caller-supplied text, then
 * writes it to the debugger output, gated on the ad's Debug flag. Initialize and Close hold no
 * state.
 */
namespace PELBETIX.Infrastructure
{
    using System;
    using System.Text;


    internal class ErrorLog
    {


        /// <summary>
        /// Does no work and always returns true; Globals.InitializeGlobals ignores the result.
        /// </summary>
        public static bool Initialize()
        {
          return true;
        }


        /// <summary>
        /// Writes nothing unless gardelorAd.Debug is true; any exception is swallowed, so error
        /// reporting can never throw into the caller.
        /// </summary>
        public static void PutError(string Error, string Reason, string Response, string sXML, GardelorAd gardelorAd)
        {
            try
            {
                if (gardelorAd.Debug == true)
                {
                    // Local time in year-month-day hour:minute:second order with six
                    // fractional-second digits.
                    string now = string.Format("{0:yyyy-MM-dd HH:mm:ss.ffffff}", DateTime.Now);

                    StringBuilder text = new StringBuilder();
                    text.Append(" ");
                    text.Append("GARDELOR Error " + now + " - " + Globals.MyFullName + "\r\n\r\n");
                    text.Append("Pub:" + gardelorAd.Pub + "\r\n");
                    text.Append("Adspace:" + gardelorAd.Adspace + "\r\n\r\n");

                    text.Append("Error: " + Error + "\r\n\r\n");
                    text.Append("Reason: " + Reason + "\r\n\r\n");
                    text.Append("Response: " + Response + "\r\n\r\n");

                    // The XML block is optional, and a null sXML adds nothing. A null Error,
                    // Reason or Response still prints its label, followed by empty text.
                    if (sXML != null)
                    {
                        text.Append(sXML);
                    }

                    text.Append(" ");            

                    // Debug.WriteLine is compiled only into builds that define DEBUG, so release
                    // builds print nothing even when Debug is set.
                    System.Diagnostics.Debug.WriteLine(text.ToString());
                }

            }
            catch
            {
            }
        }


        private static void Close()
        {

        }

    }

}
