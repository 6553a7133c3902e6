/*
 * Holds one firmware release's metadata as the strings it was given and tracks whether its
 * download links can still be used. The full constructor stores every value and starts a timer
 * that marks the links expired after 295 seconds, which LinkValid then reports. Nothing sets the
 * flag back to true afterwards. VersionString builds a dotted version from the three version
 * parts. The other properties return the stored strings, and only CodeName can be changed after
 * construction.
 */
using System;

namespace TelriZo
{
    [Serializable()]
    public class Firmware
    {
        System.Timers.Timer timer;
        /// <summary>
        /// Set to true by the full constructor and cleared by timer_Elapsed, so it reads false for
        /// good once the timer has fired.
        /// </summary>
        private bool linkValid;
        public bool LinkValid
        {
            get
            {
                return linkValid;
            }        
        }

        /// <summary>
        /// Each field keeps the value passed in without parsing or checks, and starts as an empty
        /// string.
        /// </summary>
        string id = "";
        string status = "";
        string dateCreated = "";
        string dateDeactivated = "";
        string description = "";
        string vMajor = "";
        string vMinor = "";
        string vRevision = "";
        string releaseDate = "";
        string fileUrl = "";
        string audioUrl = "";
        string imgUrl = "";
        string thumbUrl = "";
        string vidUrl = "";
        string codeName = "";

        public Firmware(string i, string stat, string dc, string dd, string desc, string maj, string min, string revision, string release, string url, string audio, string img, string thumb, string vid, string cName)
        {
            timer = new System.Timers.Timer();
            // Interval is in milliseconds, so 295000 gives 295 seconds.
            timer.Interval = 295000;//295seconds because links are valid for 5 mins (300 sec)
            timer.Enabled = true;
            timer.Elapsed += timer_Elapsed;
            timer.Start();
            linkValid = true;
            id = i;
            status = stat;
            dateCreated = dc;
            dateDeactivated = dd;
            description = desc;
            vMajor = maj;
            vMinor = min;
            vRevision = revision;
            releaseDate = release;
            fileUrl = url;
            audioUrl = audio;
            imgUrl = img;
            thumbUrl = thumb;
            vidUrl = vid;
            codeName = cName;
        }

        /// <summary>
        /// Runs on a thread-pool thread when the interval passes. The timer repeats by default, so
        /// stopping it here keeps the handler from running again every 295 seconds.
        /// </summary>
        void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Logger.LogInfo("Timer Elapsed, Link expired");
            linkValid = false;
            timer.Enabled = false;
            timer.Stop();
        }

        /// <summary>
        /// The argument is not stored and no timer is created, so every field stays empty and
        /// LinkValid reads false.
        /// </summary>
        public Firmware(string id)
        {
        }

        public string VersionString()
        {
            // Strips double quotes from each part before joining, so the parts "\"1\"", "2" and
            // "\"10\"" give "1.2.10".
            return VersionMajor.Replace("\"", "") + "." + VersionMinor.Replace("\"", "") + "." + VersionRevision.Replace("\"", "");
        }

        public string CodeName
        {
            get { 
                return codeName; 
            }
            set { 
                codeName = value; 
            }
        }
        public string ID
        {
            get { 
                return id;
            }
        }
        public string Status
        {
            get { 
                return status; 
            }
        }
        public string DateCreated
        {
            get { 
                return dateCreated;
            }
        }
        public string DateDeactivated
        {
            get { 
                return dateDeactivated;
            }
        }
        public string Description
        {
            get { 
                return description;
            }
        }
        public string VersionMajor
        {
            get {
                return vMajor; 
            }
        }
        public string VersionMinor
        {
            get { 
                return vMinor; 
            }
        }
        public string VersionRevision
        {
            get { 
                return vRevision; 
            }
        }
        public string ReleaseDate
        {
            get { 
                return releaseDate; 
            }
        }
        public string FileURL
        {
            get { 
                return fileUrl; 
            }
        }
        public string AudioURL
        {
            get { 
                return audioUrl; 
            }
        }
        public string ImageURL
        {
            get { 
                return imgUrl; 
            }
        }
        public string ThumbnailURL
        {
            get { 
                return thumbUrl; 
            }
        }
        public string VideoURL
        {
            get { 
                return vidUrl; 
            }
        }
    }
}
