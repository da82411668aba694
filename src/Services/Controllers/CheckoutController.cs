/*
 * Web API actions and static helpers that check files out and in through their checkout record.
 * The caller's user id comes from the token. Checkin is refused with 403 unless that user holds
 * the checkout, and other failures become 500 with the exception message. The IsCheckedout helpers
 * count any load or read failure as checked out.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Renmenex.ContentUpdate;

using WSDocumentManager.Helpers;

namespace WSDocumentManager.Services.Controllers
{
    public class CheckoutController : ApiController
    {
        public static bool IsCheckedout(int id)
        {
            try
            {
                var file = new File();
                file.Load(id);
                return IsCheckedout(file);
            }
            catch { return true; }
        }

        public static bool IsCheckedout(File file)
        {
            try
            {
                var fileCheckedOutAt = file.GetCubFile().Date_Checkedout;

                // A date that is present but equal to DateTime.MinValue does not count as checked
                // out.
                return (fileCheckedOutAt.HasValue && fileCheckedOutAt.GetValueOrDefault() > DateTime.MinValue);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// NonAction keeps Web API from exposing this static overload as an endpoint.
        /// </summary>
        [NonAction]
        public static void Checkout(string token, File file)
        {
            // Convert.ToInt32 throws a FormatException for non-numeric text and turns null into 0.
            int userId = Convert.ToInt32(SiteUserToken.GetUserID(token));
            var cubFile = file.GetCubFile();
            cubFile.Checkout(userId);
        }

        [NonAction]
        public static void Checkin(string token, File file)
        {
            int userId = Convert.ToInt32(SiteUserToken.GetUserID(token));
            var cubFile = file.GetCubFile();
            // Only the user recorded as holding the checkout may check the file in; everyone else
            // gets 403.
            if (cubFile.FK_ContactIdCheckedout != userId) throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.Forbidden));
            cubFile.Checkin();
        }

        [HttpPost]
        public void Checkout(string token, int id)
        {
            var file = new File();
            file.Load(id);
            Checkout(token, file);
        }

        [HttpPost]
        public HttpResponseMessage Checkin(string token, int id)
        {
            try
            {
                // Here id names a container whose child file is checked in, while the Checkout
                // action loads id directly as a File.
                var cont = new Container(id);
                var file = DocumentController.FindChildFile(cont);
                Checkin(token, file);
            }
            catch (HttpResponseException)
            {
                // Rethrown as is so that the 403 from the helper is not turned into a 500.
                throw;
            }
            catch (Exception e)
            {
                throw new HttpResponseException(new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError) { ReasonPhrase = e.Message });
            }
            return Request.CreateResponse(HttpStatusCode.OK);
        }
    }
}
