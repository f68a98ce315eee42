/*
 * Collects network issues found during a command sequence as one block of text and reports them at
 * the end. A single shared instance is held statically: CreateNewInstance replaces it with an
 * empty one and GetInstance creates one only when none exists. Each AddIssue call appends a line
 * to the block, may raise the recorded worst level and, when given a logger, logs the description.
 * DisplayIssues then writes the block to the active document's command line and shows a status-bar
 * bubble chosen by the worst level.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using NLog;

namespace PlusPlusPlugin
{
    /// <summary>
    /// A singleton generic class designed to track any Network Issues that need to be summarised at the end of the command sequence.
    /// </summary>
    public class NetworkIssueHandler
    {
        /// <summary>
        /// Shared instance returned by GetInstance. CreateNewInstance overwrites it, which discards
        /// all issues and the level gathered so far.
        /// </summary>
        private static NetworkIssueHandler networkIssueHandlerInstance;
        /// <summary>
        /// Report text that starts with a fixed intro line; each issue is appended after it and it
        /// is never cleared on an existing instance.
        /// </summary>
        private string issueBuilder = "\nThe following issues have been detected:";
        /// <summary>
        /// Area of the previous issue, used so consecutive issues from the same area share one area
        /// heading.
        /// </summary>
        private string lastIssueArea = string.Empty;
        private IssueLevel checks;

        public IssueLevel Checks
        {
            get { return checks; }
            // The setter only raises the level, so a later, lower-level issue never downgrades the
            // result that DisplayIssues reports. This relies on the IssueLevel values being
            // ordered by severity.
            private set
            {
                if (value > checks)
                {
                    checks = value;
                }
            }
        }

        public static NetworkIssueHandler CreateNewInstance()
        {
            return networkIssueHandlerInstance = new NetworkIssueHandler();
        }

        /// <summary>
        /// Get the singleton instance of the Network Issue Handler
        /// </summary>
        /// <returns>The instance of the NetworkIssueHandler object</returns>
        public static NetworkIssueHandler GetInstance()
        {
            if (networkIssueHandlerInstance == null)
            {
                networkIssueHandlerInstance = new NetworkIssueHandler();
            }

            return networkIssueHandlerInstance;
        }

        /// <summary>
        /// Appends one issue line and updates the level. For example, with lastIssueArea empty,
        /// ("Poles", "No ID", Warning) appends "\nPoles:-\nWarning: No ID", and a second "Poles"
        /// issue appends only "\nWarning: ...". Areas that recur after a different area get their
        /// heading again.
        /// </summary>
        public void AddIssue(string issueArea, string issueDescription, IssueLevel level, Logger logger)
        {
            issueBuilder += $"\n{(lastIssueArea.Equals(issueArea) ? string.Empty : issueArea + ":-\n")}{level}: {issueDescription}";
            Checks = level;

            if (logger != null)
            {
                // Log severity follows the same ordering: Required and above log as errors,
                // Warning up to Required as warnings, and anything lower as debug.
                if (level >= IssueLevel.Required)
                {
                    logger.Error(issueDescription);
                }
                else if (level >= IssueLevel.Warning)
                {
                    logger.Warn(issueDescription);
                }
                else
                {
                    logger.Debug(issueDescription);
                }
            }

            lastIssueArea = issueArea;
        }

        public void DisplayIssues()
        {
            // Any level other than OK prints the accumulated text. Only Warning, Required and
            // InvalidNetwork also raise a bubble, so any other level shows the text alone.
            if (Checks != IssueLevel.OK)
            {
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(issueBuilder);

                if (Checks == IssueLevel.Warning)
                {
                    string networkMessage = "The network is valid but aspects have been identified that may not be intended. Please ensure any warnings via the Command Line window are acceptable.";

                    // A non-zero NetworkAnalyser.VersionToBuild means a versioned build was made,
                    // so the message reports that version instead of the generic text.
                    if (NetworkAnalyser.VersionToBuild != 0)
                    {
                        networkMessage = $"The network has been built at version {NetworkAnalyser.VersionToBuild} with warnings.";
                    }

                    StatusBarHelper.WriteStatusBubble("Network Warnings", networkMessage, Autodesk.AutoCAD.Windows.IconType.Warning);
                }
                else if (Checks == IssueLevel.Required)
                {
                    StatusBarHelper.WriteStatusBubble("Network Errors", "Command request not possible. Issues have been found that prevent accurate output. Please see the Command Line window for more details and provide what is required to proceed.", Autodesk.AutoCAD.Windows.IconType.Critical);
                }
                else if (Checks == IssueLevel.InvalidNetwork)
                {
                    StatusBarHelper.WriteStatusBubble("Network Not Fully Supported", "There are connections that cannot be supported using the current cabling design.", Autodesk.AutoCAD.Windows.IconType.Critical);
                }
            }
            else
            {
                string networkMessage = "Connections allocated successfully and no network issues discovered.";

                if (NetworkAnalyser.VersionToBuild != 0)
                {
                    networkMessage = $"The network has been built at version {NetworkAnalyser.VersionToBuild} with no issues.";
                }

                StatusBarHelper.WriteStatusBubble("Success", networkMessage, Autodesk.AutoCAD.Windows.IconType.Information);
            }
        }
    }
}
