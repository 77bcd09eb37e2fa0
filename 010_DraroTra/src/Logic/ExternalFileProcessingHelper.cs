/*
 * Keeps this server's external file-processing configuration, which is two comma-separated URL
 * lists and a mode, all read from named settings in the application database. The constructor
 * loads each URL list first, keeping only entries whose credential lookup succeeds. It then
 * derives the front-end and back-end flags, because the front-end flag needs a non-empty back-end
 * list. The cached URL arrays are replaced under a static lock, and readers get copies. Update
 * methods write the setting and refresh the cached state in the same call, while
 * GetExternalServerDataTable reports every configured URL without touching the cache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DraroTra.EFContext.Application;

namespace DraroTra.Logic
{
    public class ExternalFileProcessingHelper
    {
        /// <summary>
        /// Static, so it serializes URL array swaps and reads across all instances of this class,
        /// not just one.
        /// </summary>
        private static readonly object _urlLockobject = new object();
        private string[] _frontUrls;
        private string[] _backUrls;
        private bool _isFrontEnd;
        private bool _isBackEnd;

        public ExternalFileProcessingHelper()
        {
            // Starts with empty arrays so the fields are non-null before RecheckUrlCredentials
            // replaces them.
            _frontUrls = new string[] { };
            _backUrls = new string[] { };
            // Order matters because GetThisServerType reads _backUrls.Length. Calling it before
            // the lists are loaded would always see an empty back-end list and never set front-end
            // mode.
            this.RecheckUrlCredentials();
            this.GetThisServerType(ref this._isFrontEnd, ref this._isBackEnd);
        }
        public string[] FrontEndServerUrls
        {
            get
            {
                lock (_urlLockobject)
                {
                    // ToArray returns a copy, so callers cannot change the cached list, and a
                    // later swap does not alter an array already handed out.
                    return _frontUrls.ToArray();
                }
            }
        }
        public string[] BackEndServerUrls
        {
            get
            {
                lock (_urlLockobject)
                {
                    return _backUrls.ToArray();
                }
            }
        }
        /// <summary>
        /// True only when the stored mode was FrontEnd and at least one back-end URL had
        /// credentials at construction, or after UpdateThisServerType("FrontEnd").
        /// </summary>
        public bool ProcessFilesOnExternalServer
        {
            get { return this._isFrontEnd; }
        }
        public bool CanSendProcessedFilesToExternalServer
        {
            get { return this._isBackEnd; }
        }

        /// <summary>
        /// Builds one report row per non-empty entry in both URL settings, including entries whose
        /// credential lookup fails, unlike the cached lists. For example, a front-end setting
        /// "a,,b" yields two FrontEnd rows, a and b, because the split drops the empty entry.
        /// </summary>
        public DataTable GetExternalServerDataTable()
        {
            DataTable dt = null;
            dt = new DataTable();
            dt.Columns.Add("Type", typeof(string));
            dt.Columns.Add("URL", typeof(string));
            dt.Columns.Add("FoundCredentials", typeof(bool));
            dt.Columns.Add("UserEmail", typeof(string));
            dt.Columns.Add("Error", typeof(string));

            using (var context = new ApplicationDbContext())
            {
                var table=new[]
                {
                    new string[]{ "ExternalFrontEndServerUrls","FrontEnd" },
                    new string[]{ "ExternalBackEndServerUrls","BackEnd" }
                };

                foreach (var row in table)
                {
                    string nameId = row[0];
                    string urlType = row[1];

                    if (urlType != null)
                    {
                        //Get setting value by name.
                        string tags = null;
                        // When a setting cannot be read, that type adds no rows rather than an
                        // error row.
                        if (TesSettingsHelper.GetValueByName(context, nameId, ref tags))
                        {
                            var tagArray = (tags ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                            foreach (var tag in tagArray)
                            {
                                bool tagFound = false;
                                string tagUser = null;
                                string tagMachine = null;
                                string tagError = null;
                                tagFound = FileConversionHelper.GetTesLoginFromWindowsCredentialManagement(ref tagUser,
                                    ref tagMachine, tag);

                                // The values must follow the column order added above: Type, URL,
                                // FoundCredentials, UserEmail, Error.
                                dt.Rows.Add(new object[] { urlType, tag, tagFound, tagUser, tagError });
                            }
                        }
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Each pair's Key selects the list (FrontEnd or BackEnd) and its Value is one URL, and
        /// blank values and other keys are ignored. For example, (FrontEnd,a), (BackEnd,b) and
        /// (FrontEnd," ") store "a" and "b". The lists are cached as given, with no credential
        /// check, unlike RecheckUrlCredentials.
        /// </summary>
        public void UpdateSavedExternalServerUrls(List<KeyValuePair<string, string>> data)
        {
            using (var context = new ApplicationDbContext())
            {
                var table = new[]
                {
                    new string[]{ "ExternalFrontEndServerUrls","FrontEnd" },
                    new string[]{ "ExternalBackEndServerUrls","BackEnd" }
                };

                foreach (var row in table)
                {
                    string nameId = row[0];
                    string dataType = row[1];

                    //Finds the collection of tags and sets the tags.
                    string[] newTags = data.Where(item => item.Key == dataType && !string.IsNullOrWhiteSpace(item.Value))
                        .Select(item => item.Value).ToArray();

                    // An empty selection stores an empty string, which later reads back as no
                    // URLs.
                    string newTagString = string.Join(",", newTags);
                    TesSettingsHelper.UpdateValueByName(context, nameId, newTagString);

                    //Update this object.
                    {
                        lock (_urlLockobject)
                        {
                            if (dataType == "FrontEnd")
                                _frontUrls = newTags;
                            if (dataType == "BackEnd")
                                _backUrls = newTags;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes to the ref parameters, and the constructor passes its own flag fields. Front-end
        /// mode also needs a non-empty cached back-end list, so "FrontEnd" with no credentialed
        /// back-end URL yields false and false. Any other mode value, including an unread null one,
        /// gives false and false too.
        /// </summary>
        public void GetThisServerType(ref bool processFilesOnExternalServer, ref bool sendProcessedFilesToExternalServer)
        {
            //Find global server mode.
            string currentMode = null;
            using (var context = new ApplicationDbContext())
            {
                TesSettingsHelper.GetValueByName(context,"ExternalFileProcessingMode", ref currentMode);
            }

            //Decides this server's file processing type based on the current url list and the server mode.
            if (currentMode == "FrontEnd" && this._backUrls.Length > 0)
            {
                processFilesOnExternalServer = true;
                sendProcessedFilesToExternalServer = false;
            }
            else if (currentMode == "BackEnd")
            {
                processFilesOnExternalServer = false;
                sendProcessedFilesToExternalServer = true;
            }
            else
            {
                processFilesOnExternalServer = false;
                sendProcessedFilesToExternalServer = false;
            }
        }
        /// <summary>
        /// Stores the mode and sets the flags directly. Unlike GetThisServerType, it does not look
        /// at the back-end list, so "FrontEnd" sets the front-end flag even when no back-end URLs
        /// are cached.
        /// </summary>
        public void UpdateThisServerType(string mode)
        {
            using (var context = new ApplicationDbContext())
            {
                TesSettingsHelper.UpdateValueByName(context, "ExternalFileProcessingMode", mode);

                if (mode == "FrontEnd")
                {
                    this._isFrontEnd = true;
                    this._isBackEnd = false;
                }
                else if (mode == "BackEnd")
                {
                    this._isFrontEnd = false;
                    this._isBackEnd = true;
                }
                else
                {
                    this._isFrontEnd = false;
                    this._isBackEnd = false;
                }
            }
        }

        /// <summary>
        /// Both lists are fetched before the lock is taken, so the database and credential lookups
        /// run outside it. Neither getter can run between the two assignments. The server-type
        /// flags are not recomputed here.
        /// </summary>
        public void RecheckUrlCredentials()
        {
            //Check for login credentials for a URL.
            {
                using (var context = new ApplicationDbContext())
                {
                    var front = GetFrontEndExternalServerUrlsWithCredential(context);
                    var back = GetBackEndExternalServerUrlsWithCredential(context);

                    //Thereafter update the field on this object.
                    {
                        lock (_urlLockobject)
                        {
                            this._frontUrls = front;
                            this._backUrls = back;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns, in stored order, only the front-end setting's URLs whose credential lookup
        /// returns true. An unreadable or empty setting gives an empty array.
        /// </summary>
        private string[] GetFrontEndExternalServerUrlsWithCredential(ApplicationDbContext context)
        {
            List<string> passUrls = new List<string>();
            {
                //Get setting value by name.
                string tags = null;
                if (TesSettingsHelper.GetValueByName(context, "ExternalFrontEndServerUrls", ref tags))
                {
                    var tagArray = (tags ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var tag in tagArray)
                    {
                        string tagUser = null;
                        string tagMachine = null;
                        if (FileConversionHelper.GetTesLoginFromWindowsCredentialManagement(ref tagUser,
                            ref tagMachine, tag))
                        {
                            passUrls.Add(tag);
                        }
                    }
                }
            }
            return passUrls.ToArray();
        }
        /// <summary>
        /// Same filtering for the back-end setting, and at construction this result decides whether
        /// front-end mode can be enabled.
        /// </summary>
        private string[] GetBackEndExternalServerUrlsWithCredential(ApplicationDbContext context)
        {
            List<string> passUrls = new List<string>();
            {
                //Get setting value by name.
                string tags = null;
                if (TesSettingsHelper.GetValueByName(context, "ExternalBackEndServerUrls", ref tags))
                {
                    var tagArray = (tags ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var tag in tagArray)
                    {
                        string tagUser = null;
                        string tagMachine = null;
                        if (FileConversionHelper.GetTesLoginFromWindowsCredentialManagement(ref tagUser,
                            ref tagMachine, tag))
                        {
                            passUrls.Add(tag);
                        }
                    }
                }
            }
            return passUrls.ToArray();
        }
    }
}
