/*
 * Builds the About window by loading two RTF files, resolved against the current working
 * directory, into its two document viewers, and exposes an environment label derived from the
 * configured update location. Each load has its own try block, so a missing or malformed file is
 * logged and leaves only that viewer empty.
 */
using System;
using System.IO;
using System.Windows.Documents;
using Jalsatro.WinClient.Business;
using log4net;
using System.Windows;

namespace Jalsatro.WinClient
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AboutWindow));
        public AboutWindow()
        {
            InitializeComponent();
            try
            {
                FlowDocument doc = LoadDocument("Licenses.rtf");
                LicensesDisplay.Document = doc;
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(Log, "Licenses loading", e);
            }

            try
            {
                FlowDocument doc = LoadDocument("About.rtf");
                InfoDisplay.Document = doc;
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(Log, "About loading", e);
            }
        }

        /// <summary>
        /// Loads RTF into a range spanning the new, empty document, which fills the whole document.
        /// A missing file throws and is caught by the constructor.
        /// </summary>
        private static FlowDocument LoadDocument(string textFile)
        {
            var doc = new FlowDocument();
            using (var file = new FileStream(textFile, FileMode.Open, FileAccess.Read))
            {
                TextRange firstTextRange = new TextRange(doc.ContentStart, doc.ContentEnd);
                firstTextRange.Load(file, DataFormats.Rtf);
            }
            return doc;
        }

        /// <summary>
        /// Lowercases the update location, strips the fixed host prefix and trims slashes. A
        /// remainder of "/Staging/" yields "staging", any remainder containing "prod" yields no
        /// label, and any exception yields an empty string.
        /// </summary>
        public string DeploymentEnvironment
        {
            get
            {
                try
                {
                    string updateLocation =
                        Install.Common.Properties.Resources.AppUpdateLocation.ToLower()
                            .Replace("http://updates.example", String.Empty)
                            .Trim('/');

                    if (updateLocation.Contains("prod"))
                        return String.Empty; //No Label
                    else return updateLocation;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }
    }
}
