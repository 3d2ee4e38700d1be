/*
 * Reacts to a form submission message. For a saved record (Id above zero) with posting switched on
 * and a non-blank URL, it gathers the submitted fields into name/value pairs and sends them in one
 * POST. It logs a non-success status or any exception, and returns nothing to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace NorteNor.FormBuilder.EventBus
{
    /// <summary>
    /// "Post to api": when the form's settings turn it on (PostApi_Enable) and name a URL
    /// (PostApi_Url), posts the submitted fields there form-encoded.
    /// </summary>
    public class PostFormHandler
    {
        /// <summary>
        /// Set at the start of each HandleAsync call, so it holds the message most recently
        /// handled.
        /// </summary>
        public SubmitFormTinyMessageArgs Args { get; set; }

        public async Task HandleAsync(SubmitFormTinyMessageArgs args)
        {
            Args = args;
            // Declared outside the try so the error log can name it; it is still empty when the
            // failure comes before the URL is read.
            var Url = "";
            // The subscriber is an async void lambda, so no exception may escape from here.
            try
            {
                if (Args.SubmitRecord != null && Args.SubmitRecord.Id > 0 && Args.FormSettings.GetValue("PostApi_Enable", false))
                {
                    Url = Args.FormSettings.GetValue("PostApi_Url", "");
                    if (!string.IsNullOrWhiteSpace(Url))
                    {
                        var FormData = new Dictionary<string, string>();
                        if (Args.SubmitRecordDatas != null)
                        {
                            foreach (var RecordData in Args.SubmitRecordDatas)
                            {
                                // A later field with the same name overwrites an earlier one:
                                // fields email=a then email=b post email=b. A null value is sent
                                // as an empty string.
                                FormData[RecordData.Name] = RecordData.Value ?? "";
                            }
                        }

                        using (var Body = new MemoryStream().FillFormDataStream(FormData))
                        using (var Client = new HttpClient())
                        {
                            var Content = new StreamContent(Body);
                            Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded") { CharSet = "utf-8" };
                            // The URL is trimmed only here; the blank check above already rejects
                            // a URL made only of spaces.
                            var Response = await Client.PostAsync(Url.Trim(), Content).ConfigureAwait(false);
                            if (!Response.IsSuccessStatusCode)
                            {
                                Args.Controller.WriteLogError(string.Format("Post to api error: {0} {1} {2}", Url, (int)Response.StatusCode, Response.ReasonPhrase));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Args.Controller.WriteLogError("Post to api error: " + Url + " " + ex.Message);
                DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
            }
        }
    }
}
