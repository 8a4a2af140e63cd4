/*
 * Downloads content over HTTP for an ad object and reports the outcome by writing into that
 * object, not by throwing or returning values. GetFileAsync fetches a file and stores its stream
 * and content type in the GardelorAd. It raises NewFileAvailable after each attempt on a non-empty
 * URL. GetBeaconAsync sends a GET, reads the body, discards it and raises no event. Both clear the
 * three error fields first, fill them from any failure they meet, and send the user agent from
 * Globals, so Globals.InitializeGlobals must run before either is called.
 */
namespace PELBETIX.Infrastructure
{
    using System;
    using System.Threading.Tasks;
    using System.IO;
    using System.Net;
    using System.Net.Http;

    internal class DataAccess
    {
        /// <summary>
        /// Handler signature for NewFileAvailable: it takes no arguments, so a handler reads the
        /// result from the GardelorAd it passed to GetFileAsync.
        /// </summary>
        public delegate void OnFileAvailable();

        /// <summary>
        /// Raised from GetFileAsync's finally block, so it fires after a success and after any
        /// caught exception alike; handlers must check errorMessage1 and returnStream to tell which
        /// happened.
        /// </summary>
        public event OnFileAvailable NewFileAvailable;

       /// <summary>
       /// Results go into gardelorAd: returnStream, returnContentType, errorMessage1 (main
       /// message), errorMessage2 (failure kind) and errorMessage3 (detail). A null or empty URL
       /// sets only errorMessage1 and returns without a request or an event.
       /// </summary>
       public async Task GetFileAsync(string fileUrl, GardelorAd gardelorAd)
        {
            // Clearing all three messages first means messages left by an earlier call on the same
            // object never survive into this result.
            gardelorAd.errorMessage1 = "";
            gardelorAd.errorMessage2 = "";
            gardelorAd.errorMessage3 = "";

            using (HttpClient httpClient = new HttpClient())
            {

                HttpResponseMessage httpResponse = null;


                if ((fileUrl == null) || (fileUrl == ""))
                {
                    gardelorAd.errorMessage1 = "No fileUrl specified";
                }
                else
                {
                  try
                  {        
                        // The header goes on a fresh client for each call; its value is
                        // Globals.userAgent, which stays null until InitializeGlobals has run.
                        httpClient.DefaultRequestHeaders.Add("user-agent", Globals.userAgent);
                        httpResponse = await httpClient.GetAsync(fileUrl);
                        

                        if (httpResponse == null)
                        {
                            gardelorAd.errorMessage2 = "httpResponse Failed";
                            gardelorAd.errorMessage1 = "httpResponse null";
                        }
                            
                        // A non-success status only records the status code name, for example
                        // "NotFound" for 404; execution continues, so the error body is still
                        // stored as returnStream with its content type.
                        if (httpResponse.IsSuccessStatusCode == false )
                        {
                            gardelorAd.errorMessage2 = "httpResponse Failed";
                            gardelorAd.errorMessage1 = httpResponse.StatusCode.ToString();
                        }


                        gardelorAd.returnStream = await httpResponse.Content.ReadAsStreamAsync();

                        if (httpResponse.Content.Headers.ContentType != null)
                        {
                            gardelorAd.returnContentType = httpResponse.Content.Headers.ContentType.ToString();
                        }
                        else
                        {
                            // Without a Content-Type header the generic binary type is used, so
                            // once a body has been read returnContentType always holds a value.
                            gardelorAd.returnContentType = "application/octet-stream";
                        }
                  }
                  catch (WebException wex)
                  {

                        gardelorAd.errorMessage2 = "Get File Failed";
 
                        // This compares the name of the WebExceptionStatus value. The timeout
                        // branch and the no-response branch fill the same fields: errorMessage1
                        // gets the exception text and errorMessage3 gets the status name.
                        if (wex.Status.ToString() == "Timeout")
                        {
                            gardelorAd.errorMessage1 = wex.Message.ToString();
                            gardelorAd.errorMessage3 = wex.Status.ToString();
                        }
                        else if (wex.Response == null)
                        {
                            gardelorAd.errorMessage1 = wex.Message.ToString();
                            gardelorAd.errorMessage3 = wex.Status.ToString();
                        }
                        else
                        {
                            // When a server response is available, the HTTP status name and its
                            // description text are stored instead of the exception message.
                            HttpWebResponse errorResponse = (HttpWebResponse)wex.Response;
                            gardelorAd.errorMessage3 = errorResponse.StatusDescription.ToString();
                            gardelorAd.errorMessage1 = errorResponse.StatusCode.ToString();
                        }    
                  }
                  catch (IOException iex)
                  {
                    // IO and other exceptions leave errorMessage2 empty, so errorMessage2 alone
                    // separates these from WebException and status failures.
                    gardelorAd.errorMessage1 = "IO Exception during communications";
                    gardelorAd.errorMessage3 = iex.Message;
                  }
                  catch (Exception ex)
                  {

                    gardelorAd.errorMessage1 = "Exception during communications";
                    gardelorAd.errorMessage3 = ex.Message;

                  }
                  finally
                  {
                    // The null check skips raising the event when no handler has subscribed.
                    if (NewFileAvailable != null)
                    {
                            NewFileAvailable();
                    }
                  }
                }


            }
            return; 
        }


        /// <summary>
        /// Uses the same URL check, header and WebException handling as GetFileAsync. Only error
        /// messages are stored on gardelorAd, no event is raised, and a non-success status is not
        /// reported.
        /// </summary>
        public async Task GetBeaconAsync(string beaconUrl, GardelorAd gardelorAd)
        {
            gardelorAd.errorMessage1 = "";
            gardelorAd.errorMessage2 = "";
            gardelorAd.errorMessage3 = "";

            using (HttpClient httpClient = new HttpClient())
            {

                HttpResponseMessage httpResponse = null;


                if ((beaconUrl == null) || (beaconUrl == ""))
                {
                    gardelorAd.errorMessage1 = "No fileUrl specified";
                }
                else
                {
                    try
                    {
                        httpClient.DefaultRequestHeaders.Add("user-agent", Globals.userAgent);
                        httpResponse = await httpClient.GetAsync(beaconUrl);

                        // Reading the body to its end completes the exchange before the response
                        // is disposed in finally.
                        await httpResponse.Content.ReadAsStringAsync();
                    }
                    catch (WebException wex)
                    {

                        gardelorAd.errorMessage2 = "Get File Failed";

                        if (wex.Status.ToString() == "Timeout")
                        {
                            gardelorAd.errorMessage1 = wex.Message.ToString();
                            gardelorAd.errorMessage3 = wex.Status.ToString();
                        }
                        else if (wex.Response == null)
                        {
                            gardelorAd.errorMessage1 = wex.Message.ToString();
                            gardelorAd.errorMessage3 = wex.Status.ToString();
                        }
                        else
                        {
                            HttpWebResponse errorResponse = (HttpWebResponse)wex.Response;
                            gardelorAd.errorMessage3 = errorResponse.StatusDescription.ToString();
                            gardelorAd.errorMessage1 = errorResponse.StatusCode.ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other exception stores only its message, in errorMessage1, and
                        // leaves errorMessage2 and errorMessage3 empty.
                        gardelorAd.errorMessage1 = ex.Message;
                    }
                    finally
                    {
                        // httpResponse stays null when GetAsync throws, hence the check before
                        // disposing.
                        if (httpResponse != null)
                        {
                            httpResponse.Dispose();
                        }
                    }
                }
            }
        
            	
            return; 	
        }




  }
}
