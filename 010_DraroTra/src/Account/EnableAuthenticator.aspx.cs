/*
 * Shows a TOTP authenticator setup for the signed-in user and checks the first code they enter. On
 * every request Page_Load sets the shared secret and builds an otpauth URI from the user name,
 * which the page exposes through _qrCodeText. AuthCode_Click then builds a Totp from the same
 * secret and the same period, digit and hash-mode fields, verifies the entered code and writes a
 * success or failure usage-log entry. ASP.NET runs Page_Load before postback click handlers, so
 * _secretKey is set by the time a code is checked.
 */
using Microsoft.AspNet.Identity.Owin;
using Microsoft.AspNet.Identity;
using System;
using System.Web;
using System.Web.UI;
using DraroTra.Logic;
using System.Data.Entity;
using OtpNet;

namespace DraroTra.Account
{
    public partial class EnableAuthenticator : System.Web.UI.Page
    {
        /// <summary>
        /// Never assigned here, so it keeps the enum's default value; both the URI and the Totp
        /// read this field, so the authenticator app and the verifier use the same hash.
        /// </summary>
        OtpHashMode _hashMode;
        int _digits = 6;
        /// <summary>
        /// Seconds per time step: with 6 digits and 30 seconds, the app shows a new six-digit code
        /// every half minute.
        /// </summary>
        int _period = 30;
        /// <summary>
        /// Uncorrected means the server clock is used as is; drift larger than the verification
        /// window makes correct codes fail.
        /// </summary>
        private TimeCorrection _timeCorrection = TimeCorrection.UncorrectedInstance;
        public string urlPrefix;

        public String _secretKey { get; private set; }
        public String _qrCodeText { get; private set; }
 
        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
            // Generate secret key
            _secretKey = "SECRETKEYPLACEHOLDER";

            // Generate the QR code
            string currUserEmail = User.Identity.GetUserName();
            _qrCodeText = this.MakeUriWithToptSetupupInfo(currUserEmail, "TVP", _hashMode, _digits, _period);
        }

        private string MakeUriWithToptSetupupInfo(string userEmail, string issuer, OtpHashMode algorithm, int digits, int period)
        {
            issuer = Uri.EscapeUriString(issuer);
            userEmail = Uri.EscapeUriString(userEmail);

            string label = string.Format("{0}:{1}", issuer, userEmail);
            string secret = _secretKey;
            // Starts as SHA1, so a hash mode not listed below still yields a valid algorithm name.
            string algorithmString = "SHA1";
            switch (algorithm)
            {
                case OtpHashMode.Sha1: algorithmString = "SHA1"; break;
                case OtpHashMode.Sha256: algorithmString = "SHA256"; break;
                case OtpHashMode.Sha512: algorithmString = "SHA512"; break;
            }                   

            string query = string.Format("secret={0}&issuer={1}&algorithm={2}&digits={3}&period={4}", secret, issuer, algorithmString, digits, period);

            return string.Format("otpauth://totp/{0}?{1}", label, query);
        }

        protected void AuthCode_Click(object sender, EventArgs e)
        {
            if (AuthCode.Text != null)
            {
                string userId = User.Identity.GetUserId();
                string userEmail = User.Identity.GetUserName();

                // Verify TOPT
                string otp_code = AuthCode.Text.Replace(" ", "");
                // Filled by VerifyTotp through its out parameter and written to the log in both
                // branches.
                long timeStepMatched = 0;
                var otp = new Totp(Base32Encoding.ToBytes(_secretKey), _period, _hashMode, _digits, _timeCorrection);
                // This window also accepts the codes for the time steps just before and after the
                // current one. A code typed a few seconds after it rolled over still passes.
                if (otp.VerifyTotp(otp_code, out timeStepMatched, VerificationWindow.RfcSpecifiedNetworkDelay)) 
                {
                    ErrorMessage.Text = string.Empty;

                    string action_description = string.Format("UserId={0}, UserEmail={1}", userId, userEmail);

                    // Logged with the matched step to help explain failures near a step boundary.
                    int remainingSeconds = otp.RemainingSeconds();
                    action_description += string.Format(" code={0}, timestepMatched={1}, remaingseconds={2}",
                        AuthCode.Text, timeStepMatched, remainingSeconds);

                    UsageLogHelper.AddUsageLogEntry("UserAccount", "Enable 2FA TOPT", true, (int)LogSeverity.Important, User.Identity.GetUserId(), action_description);
                }
                else
                {
                    ErrorMessage.Text = "The supplied code is not valid";

                    string action_description = string.Format("UserId={0}, UserEmail={1}", userId, userEmail);

                    int remainingSeconds = otp.RemainingSeconds();
                    action_description += string.Format(" code={0}, timestepMatched={1}, remaingseconds={2}",
                        AuthCode.Text, timeStepMatched, remainingSeconds);

                    UsageLogHelper.AddUsageLogEntry("UserAccount", "Enable 2FA TOPT Fail", true, (int)LogSeverity.Important, User.Identity.GetUserId(), action_description);
                }
            }
        }


    }
}
