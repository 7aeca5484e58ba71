using System;
using System.Collections.Generic;
using Quaravel.Localisation.MiniJSON;

namespace Quaravel.Localisation
{
    public static class QuaravelHttpResponseExtensions
    {
        /// <summary>
        /// The language server reports a failure as a JSON body with an "exception" (and its "status"), e.g.
        /// {"status": 404, "exception": "Unknown application"}: such a response is marked as an error.
        /// </summary>
        public static void EvaluateLocalisationException(this QuaravelHttpResponse pResponse)
        {
            Dictionary<string, object> body = Json.Deserialize(pResponse.Text) as Dictionary<string, object>;
            if (body == null || !body.ContainsKey("exception"))
            {
                return;
            }

            pResponse.HasError = true;
            pResponse.ExceptionMessage = Convert.ToString(body["exception"]);
            if (body.ContainsKey("status"))
            {
                pResponse.HttpStatusCode = Convert.ToInt32(body["status"]);
            }
        }
    }
}
