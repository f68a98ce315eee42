/*
 * Registers AutoCAD commands that make the user pick a cabinet entity, turn it into an analysed
 * Cabinet, and then draw a chart, schematic or table into the current space or write output files.
 * Every cabinet command goes through SelectAndProcessCabinet, which refreshes all drawing features
 * before NetworkAnalyser runs, and a null Cabinet stops the command quietly. PPBuildAndVersion
 * confirms a new issue number, asks for an output folder, and then runs all seven outputs in a
 * fixed order with the build flag set. PPLinkDetector is separate: it writes a detector's name
 * into one of three input properties on a chosen signal. The only shared state is the static
 * logger.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Autodesk.AutoCAD.Runtime;
using JalroTix.Framework.Interactivity;
using JalroTix.Framework.Interactivity.Core;
using JalroTix.Framework.Interactivity.Features;
using PlusPlusPlugin.BuildTeamOutput;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NLog;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.ComponentModel;

namespace PlusPlusPlugin
{
    public class Commands

    {
        /// <summary>
        /// One NLog logger shared by all command instances. Every command logs on entry, and the
        /// caught exceptions are logged here with their detail.
        /// </summary>
        static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shows the about box as a modal dialog owned by AutoCAD, so the command waits until it is
        /// closed.
        /// </summary>
        [CommandMethod("PPAbout")]
        public void AboutCommand()
        {
            AboutBox form = new();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
        }

        /// <summary>
        /// Registered as PPCables and draws the cable schematic. Nothing happens with no active
        /// drawing, and nothing is drawn when the pick is cancelled, the pick is not a P+
        /// controller, or analysis fails, because all of those return a null Cabinet.
        /// </summary>
        [CommandMethod("PPCables")]
        public void CabinetCommand()
        {
            logger.Debug("PPCables command invoked...");

            // MdiActiveDocument is null when no drawing is open, so every command checks it before
            // using the editor.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                Editor editor = doc.Editor;
                Cabinet cabinet = SelectAndProcessCabinet(doc);
                if (cabinet != null)
                {
                    DrawCables(doc, editor, cabinet);
                }
            }
        }

        /// <summary>
        /// Same flow as PPCables, but it ends in the power chart.
        /// </summary>
        [CommandMethod("PPPower")]
        public void PowerCommand()
        {
            logger.Debug("PPPower command invoked...");

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                Editor editor = doc.Editor;
                Cabinet cabinet = SelectAndProcessCabinet(doc);
                if (cabinet != null)
                {
                    DrawPower(doc, editor, cabinet);
                }
            }
        }

        /// <summary>
        /// Draws the bill of quantities table at a point the user picks after choosing the cabinet.
        /// </summary>
        [CommandMethod("PPBillOfQuantity")]
        public void BoQCommand()
        {
            logger.Debug("PPBillOfQuantity command invoked...");

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                Editor editor = doc.Editor;
                Cabinet cabinet = SelectAndProcessCabinet(doc);
                if (cabinet != null)
                {
                    DrawBoQ(doc, editor, cabinet);
                }
            }
        }

        /// <summary>
        /// Writes the bill of quantities to CSV. No output directory is passed here, so BoQTable
        /// chooses the location when given null.
        /// </summary>
        [CommandMethod("PPBillOfQuantityExport")]
        public void BoQExportCommand()
        {
            logger.Debug("PPBillOfQuantityExport command invoked...");

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                Editor editor = doc.Editor;
                Cabinet cabinet = SelectAndProcessCabinet(doc);
                if (cabinet != null)
                {
                    ExportBoQ(doc, cabinet);
                }
            }
        }

        /// <summary>
        /// Node sheets need no picked point. The generator works from the document itself.
        /// </summary>
        [CommandMethod("PPNodeSheets")]
        public void NodeSheetsCommand()
        {
            logger.Debug("PPNodeSheets command invoked...");

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {

                Cabinet cabinet = SelectAndProcessCabinet(doc);
                if (cabinet != null)
                {
                    GenerateNodeSheets(doc, cabinet);
                }
            }
        }

        /// <summary>
        /// Draws the IO table at a picked point, using the same selection and null checks as the
        /// other drawing commands.
        /// </summary>
        [CommandMethod("PPIOTable")]
        public void IOTableCommand()
        {
            logger.Debug("PPIOTable command invoked...");

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                Editor editor = doc.Editor;
                Cabinet cabinet = SelectAndProcessCabinet(doc);
                if (cabinet != null)
                {
                    DrawIOTable(doc, editor, cabinet);
                }
            }
        }   
        
        /// <summary>
        /// Exports the site layout with a null output directory and the build flag off.
        /// </summary>
        [CommandMethod("PPSiteLayout")]
        public void SiteLayoutCommand()
        {
            logger.Debug("PPSiteLayout command invoked...");

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {

                Cabinet cabinet = SelectAndProcessCabinet(doc);
                if (cabinet != null)
                {
                    ExportSiteLayout(doc, cabinet);
                }
            }
        }

        /// <summary>
        /// Passing true makes SelectAndProcessCabinet ask the user to confirm the next issue number
        /// before analysis. If the folder dialog is then cancelled, the analysis has already run,
        /// but nothing is output.
        /// </summary>
        [CommandMethod("PPBuildAndVersion")]
        public void BuildAndVersionSite()
        {
            logger.Debug("PPBuildAndVersion command invoked...");

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                Editor editor = doc.Editor;
                Cabinet cabinet = SelectAndProcessCabinet(doc, true);
                if (cabinet != null)
                {
                    // Select output directory for site build files
                    var buildOutputDialog = new CommonOpenFileDialog() { IsFolderPicker = true };
                    // The folder picker opens at the user's desktop.
                    buildOutputDialog.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);

                    var result = buildOutputDialog.ShowDialog();
                    if (result == CommonFileDialogResult.Ok)
                    {
                        var buildOutputPath = buildOutputDialog.FileName;

                        // The two file exports run first and write into the chosen folder. The
                        // four drawing outputs each prompt for their own point in turn, and
                        // cancelling one point pick skips only that output. Node sheets come last
                        // and need no point.
                        ExportSiteLayout(doc, cabinet,buildOutputPath, true);
                        ExportBoQ(doc, cabinet, buildOutputPath, true);
                        DrawPower(doc, editor, cabinet, true);
                        DrawCables(doc, editor, cabinet, true);
                        DrawIOTable(doc, editor, cabinet, true);
                        DrawBoQ(doc, editor, cabinet, true);
                        GenerateNodeSheets(doc, cabinet, true);
                        logger.Debug("All output generated for build in drawing and at {0}.", buildOutputPath);

                    }
                }
            }
        }

        /// <summary>
        /// The detector is picked first and the signal second. If the detector pick fails, the user
        /// is never asked for a signal.
        /// </summary>
        [CommandMethod("PPLinkDetector")]
        public void LinkDetectorSignal()
        {
            logger.Debug("PPLinkDetector command invoked...");

            var detector = SelectAndGetDetector();
            if(detector != null)
            {
                // The detector is refreshed before its NAME and TYPE are read, just as every
                // feature is refreshed before cabinet analysis.
                detector.GetLatestChanges();

                var signal = SelectAndGetSignalHead();
                if(signal != null)
                {
                    signal.GetLatestChanges();
                    // The signal is refreshed too, so the empty-input checks in
                    // AssignDetectorToSignal see its current property values.
                    AssignDetectorToSignal(detector, signal);
                }

            }

        }

        /// <summary>
        /// Asks for a point, opens the current space for write inside one transaction, lets
        /// CabinetChart add its entities, and then commits. A cancelled point pick returns before
        /// any transaction is started.
        /// </summary>
        void DrawPower(Document doc, Editor ed, Cabinet cabinet,bool build = false)
        {
            // Get the current database and start a Transaction
            var acCurDb = doc.Database;

            PromptPointResult result = ed.GetPoint("\nPick Location : ");
            if (result.Status == PromptStatus.OK)
            {
                var resultSelect = result.Value;

                using (Transaction acTrans = acCurDb.TransactionManager.StartTransaction())
                {
                    // Open current space for write
                    BlockTableRecord acBlkTblRec = (BlockTableRecord)acTrans.GetObject(acCurDb.CurrentSpaceId, OpenMode.ForWrite);

                    // Only X and Y of the picked point are used as the chart origin. Z is ignored.
                    CabinetChart power = new CabinetChart(cabinet, resultSelect.X, resultSelect.Y,build);
                    power.Draw(acBlkTblRec, acTrans, acCurDb);

                    // Without Commit, disposing the transaction at the end of the using block
                    // aborts it and discards the new entities.
                    acTrans.Commit();

                    logger.Debug("Power Chart drawn at {0}, {1}", resultSelect.X, resultSelect.Y);
                }//end transaction manager
            }
        }

        /// <summary>
        /// Same pattern as DrawPower, but CabinetDrawing.Draw takes the database, transaction and
        /// block record in a different argument order from CabinetChart.Draw.
        /// </summary>
        void DrawCables(Document doc, Editor ed, Cabinet cabinet, bool build = false)
        {
            // Get the current database and start a Transaction
            var acCurDb = doc.Database;

            PromptPointResult result = ed.GetPoint("\nPick Location : ");
            if (result.Status == PromptStatus.OK)
            {
                var resultSelect = result.Value;

                using (Transaction acTrans = acCurDb.TransactionManager.StartTransaction())
                {
                    // Open current space for write
                    BlockTableRecord acBlkTblRec = (BlockTableRecord)acTrans.GetObject(acCurDb.CurrentSpaceId, OpenMode.ForWrite);
                    CabinetDrawing cableSchematic = new CabinetDrawing(cabinet, resultSelect.X, resultSelect.Y,build);

                    cableSchematic.Draw(acCurDb, acTrans, acBlkTblRec);

                    acTrans.Commit();

                    logger.Debug("Cable Schematic drawn at {0}, {1}", resultSelect.X, resultSelect.Y);
                }//end transaction manager
            }
        }

        /// <summary>
        /// Same point-and-transaction pattern. Here BoQTable gets its position in Draw rather than
        /// in its constructor.
        /// </summary>
        void DrawBoQ(Document doc, Editor ed, Cabinet cabinet, bool build = false)
        {
            var acCurDb = doc.Database;

            PromptPointResult result = ed.GetPoint("\nPick Location : ");
            if (result.Status == PromptStatus.OK)
            {
                var resultSelect = result.Value;

                using (Transaction acTrans = acCurDb.TransactionManager.StartTransaction())
                {
                    BlockTableRecord acBlkTblRec = (BlockTableRecord)acTrans.GetObject(acCurDb.CurrentSpaceId, OpenMode.ForWrite);
                    // The named argument skips the output directory parameter, which only the CSV
                    // export uses.
                    BoQTable boQ = new BoQTable(cabinet,build: build);

                    boQ.Draw(acCurDb, acTrans, acBlkTblRec, resultSelect.X, resultSelect.Y);

                    acTrans.Commit();

                    logger.Debug("BoQ Table drawn at {0}, {1}", resultSelect.X, resultSelect.Y);

                }
            }
        }


        /// <summary>
        /// Builds the BoQ CSV inside a transaction that is never committed. Disposing it aborts, so
        /// the database is left as it was. A null outputDirectory is passed straight through to
        /// BoQTable.
        /// </summary>
        void ExportBoQ(Document doc, Cabinet cabinet, string outputDirectory = null, bool build = false)
        {
            var acCurDb = doc.Database;

            using (Transaction acTrans = acCurDb.TransactionManager.StartTransaction())
            {
                // Only access-denied and IO failures are caught and reported to the user. These
                // are separate exception types, and any other exception escapes to the calling
                // command.
                try
                {              
                    var boQ = new BoQTable(cabinet,outputDirectory, build);
                    // doc.Name holds the drawing's path. The name without folder or extension is
                    // passed on to the CSV export.
                    var drawingName = Path.GetFileNameWithoutExtension(doc.Name);

                    boQ.ExportToCsv(acCurDb, acTrans, drawingName);

                    acTrans.Dispose();
                
                }
                catch(UnauthorizedAccessException ex)
                {
                    logger.Error(ex, "The BoQ Export CSV could not be completed due to an unauthorized access exception.");
                    // The bubble points the user to folder permissions, while the full exception
                    // goes to the log.
                    StatusBarHelper.WriteStatusBubble("BoQ Export", $"There was a problem creating the BoQ CSV file due to output directory perimissions. Check permissions for the chosen output directory or try another directory.", Autodesk.AutoCAD.Windows.IconType.Warning);

                }
                catch(IOException ex)
                {
                    logger.Error(ex, "The BoQ Export CSV file could not be created due to an IO exception.");
                    StatusBarHelper.WriteStatusBubble("BoQ Export", $"There was a problem creating the BoQ CSV file. See log file for more detail.", Autodesk.AutoCAD.Windows.IconType.Warning);

                }

            }

        }

        /// <summary>
        /// No transaction is opened here. The generator receives the document and its database and
        /// manages its own database access.
        /// </summary>
        private void GenerateNodeSheets(Document doc, Cabinet cabinet, bool build = false)
        {
            var acCurDb = doc.Database;

            NodeSheetsGenerator nodeSheets = new NodeSheetsGenerator(cabinet,build);
            nodeSheets.DrawSheets(doc, acCurDb);

        }     
        
        /// <summary>
        /// Same pattern as DrawPower: a point pick, a write transaction on the current space, then
        /// a commit. The position goes to Draw rather than the constructor.
        /// </summary>
        void DrawIOTable(Document doc, Editor ed, Cabinet cabinet, bool build = false)
        {
            var acCurDb = doc.Database;

            PromptPointResult result = ed.GetPoint("\nPick Location : ");
            if (result.Status == PromptStatus.OK)
            {
                var resultSelect = result.Value;

                using (Transaction acTrans = acCurDb.TransactionManager.StartTransaction())
                {
                    BlockTableRecord acBlkTblRec = (BlockTableRecord)acTrans.GetObject(acCurDb.CurrentSpaceId, OpenMode.ForWrite);
                    var ioTable = new IOTable(cabinet,build);

                    ioTable.Draw(acBlkTblRec, acTrans, acCurDb, resultSelect.X, resultSelect.Y);

                    acTrans.Commit();

                    logger.Debug("IO Table drawn at {0}, {1}", resultSelect.X, resultSelect.Y);

                }
            }
        }

        /// <summary>
        /// Writes the site layout file without touching the drawing database, so no transaction is
        /// needed. The same two exception types are caught as in ExportBoQ, and anything else
        /// propagates.
        /// </summary>
        void ExportSiteLayout(Document doc, Cabinet cabinet, string outputDirectory = null, bool build = false)
        {

            try
            {
                // The drawing's file name without extension is given to the generator along with
                // the optional output folder.
                var drawingName = Path.GetFileNameWithoutExtension(doc.Name);
               
                var siteLayoutGenerator = new SiteLayoutGenerator(cabinet, drawingName, outputDirectory,build);
                siteLayoutGenerator.Generate();
            }
            catch(UnauthorizedAccessException ex)
            {
                logger.Error(ex, "The Site Layout file could not be created due to an unauthorized access exception.");
                StatusBarHelper.WriteStatusBubble("Site Layout", $"There was a problem creating the Site Config file due to output directory perimissions. Check permissions for the chosen output directory or try another directory.", Autodesk.AutoCAD.Windows.IconType.Warning);
            }
            catch(IOException ex)
            {
                logger.Error(ex, "The Site Layout file could not be created due to an IO exception.");
                StatusBarHelper.WriteStatusBubble("Site Layout", $"There was a problem creating the Site Config file. See log file for more detail.", Autodesk.AutoCAD.Windows.IconType.Warning);
            }

        }

        /// <summary>
        /// Reads the detector's NAME and TYPE, and uses TYPE to choose one of three signal input
        /// properties. The two on-crossing types go to input 2, the two kerbside types to input 3,
        /// and any other type to input 1. A filled input is never overwritten. For example, a
        /// "Kerbside det" when DETECTOR_INPUT_NAME_3 already holds a value shows a warning, and the
        /// signal is left unchanged.
        /// </summary>
        private void AssignDetectorToSignal(JalroTix.Framework.Interactivity.Features.Equipment detector, JalroTix.Framework.Interactivity.Features.Signal signal)
        {
            logger.Debug("Starting assigning detector to signal...");

            var detectorName = KSProperties.GetProperty<string>(detector, "NAME");
            // A missing or whitespace-only name stops the link with a warning, because the name is
            // the value that gets stored on the signal.
            if(!String.IsNullOrWhiteSpace(detectorName))
            {
                logger.Debug("Found detector name: {0}", detectorName);

                var detectorType = KSProperties.GetProperty<string>(detector, "TYPE");
                if(!String.IsNullOrWhiteSpace(detectorType))
                {
                    logger.Debug("Found detector type: {0}", detectorType);

                    // Type matching is exact and case-sensitive, so the property value must equal
                    // these strings character for character, spacing included.
                    if(detectorType == "On Xing det" || detectorType == "On Xing det - sml" )
                    {
                        // An input counts as free when it is null, empty or whitespace.
                        if(String.IsNullOrWhiteSpace(KSProperties.GetProperty<string>(signal, "DETECTOR_INPUT_NAME_2")))
                        {
                            logger.Debug("Assigned on-crossing detector to input 2 of the signal.");

                            KSProperties.SetProperty<string>(signal, "DETECTOR_INPUT_NAME_2", detectorName);
                        }
                        else
                        {
                            StatusBarHelper.WriteStatusBubble("Detector Signal Link", $"Signal head already has a detector assigned in input 2.", Autodesk.AutoCAD.Windows.IconType.Warning);
                        }
                    }
                    else if(detectorType == "Kerbside det" || detectorType == "Kerbside det -sml")
                    {
                        if (String.IsNullOrWhiteSpace(KSProperties.GetProperty<string>(signal, "DETECTOR_INPUT_NAME_3")))
                        {
                            logger.Debug("Assigned kerbside detector to input 3 of the signal.");

                            KSProperties.SetProperty<string>(signal, "DETECTOR_INPUT_NAME_3", detectorName);
                        }
                        else
                        {
                            StatusBarHelper.WriteStatusBubble("Detector Signal Link", $"Signal head already has a detector assigned in input 3.", Autodesk.AutoCAD.Windows.IconType.Warning);
                        }
                    }
                    else
                    {
                        // This is the fallback for every other type, including types the code does
                        // not recognise.
                        if (String.IsNullOrWhiteSpace(KSProperties.GetProperty<string>(signal, "DETECTOR_INPUT_NAME_1")))
                        {
                            logger.Debug("Assigned detector to input 1 of the signal.");

                            KSProperties.SetProperty<string>(signal, "DETECTOR_INPUT_NAME_1", detectorName);
                        }
                        else
                        {
                            StatusBarHelper.WriteStatusBubble("Detector Signal Link", $"Signal head already has a detector assigned in input 1.", Autodesk.AutoCAD.Windows.IconType.Warning);
                        }


                    }
                }
                else
                {
                    StatusBarHelper.WriteStatusBubble("Detector Selection", "The selected detector doesn't have a type.", Autodesk.AutoCAD.Windows.IconType.Warning);
                }
            }
            else
            {
                StatusBarHelper.WriteStatusBubble("Detector Selection", "The selected detector doesn't have a name.", Autodesk.AutoCAD.Windows.IconType.Warning);
            }
        }

        /// <summary>
        /// Asks the user to pick one entity and looks it up through Interaction by its handle. It
        /// returns a Signal only when exactly one feature comes back and that feature is a Signal.
        /// It returns null otherwise, and with no message when the pick itself is cancelled.
        /// </summary>
        private Signal SelectAndGetSignalHead()
        {
            logger.Debug("Starting user signal selection...");

            Signal signal = null;

            // Glue into active document editor, to pick entity
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var editor = doc.Editor;

            var opts = new PromptEntityOptions("\nSelect a signal head");
            var res = editor.GetEntity(opts);

            if (res.Status == PromptStatus.OK)
            {
                // GetAllFeatures takes an array of handle values, so the single picked handle is
                // wrapped in a one-element array.
                long[] signalHandles = new long[1] { res.ObjectId.Handle.Value };

                var interaction = new Interaction();

                var selectedObject = interaction.GetAllFeatures(signalHandles);
                // A lookup that finds no feature, or more than one, is treated the same as a
                // non-signal pick.
                if (selectedObject.Count() == 1 && selectedObject.ElementAt(0) is Signal)
                {
                    logger.Debug("Found user selected signal.");

                    signal = selectedObject.ElementAt(0) as Signal;
                }
                else
                {
                    logger.Debug("Selected entity is not a signal.");

                    StatusBarHelper.WriteStatusBubble("Signal Head Selection", $"The selection was not a signal head.", Autodesk.AutoCAD.Windows.IconType.Information);
                }
            }


            return signal;
        }

        /// <summary>
        /// Same lookup as SelectAndGetSignalHead, but any Equipment feature is accepted. The TYPE
        /// property is only read later, in AssignDetectorToSignal, to pick an input.
        /// </summary>
        private JalroTix.Framework.Interactivity.Features.Equipment SelectAndGetDetector()
        {
            logger.Debug("Starting user detector selection...");

            JalroTix.Framework.Interactivity.Features.Equipment detector = null;

            // Glue into active document editor, to pick entity
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var editor = doc.Editor;

            var opts = new PromptEntityOptions("\nSelect a detector");
            var res = editor.GetEntity(opts);

            if (res.Status == PromptStatus.OK)
            {
                long[] detectorHandles = new long[1] { res.ObjectId.Handle.Value };

                var interaction = new Interaction();

                var selectedObject = interaction.GetAllFeatures(detectorHandles);
                if (selectedObject.Count() == 1 && selectedObject.ElementAt(0) is JalroTix.Framework.Interactivity.Features.Equipment)
                {
                    logger.Debug("Found user selected detector.");
                    detector = selectedObject.ElementAt(0) as JalroTix.Framework.Interactivity.Features.Equipment;
                }
                else
                {
                    logger.Debug("Selected entity is not a detector.");

                    StatusBarHelper.WriteStatusBubble("Detector Selection", $"The selection was not a detector.", Autodesk.AutoCAD.Windows.IconType.Information);
                }
            }


            return detector;
        }

        /// <summary>
        /// Central entry for all cabinet commands. The pick must resolve to exactly one Controller
        /// whose Alias is exactly "P+ Controller". Every feature in the drawing is refreshed, and
        /// then NetworkAnalyser builds the Cabinet. The method returns null on a cancelled pick, a
        /// wrong entity, a declined or cancelled build confirmation, or any exception thrown during
        /// processing.
        /// </summary>
        private Cabinet SelectAndProcessCabinet(Document doc, bool buildVersion = false)
        {
            var editor = doc.Editor;

            PromptEntityOptions opt = new PromptEntityOptions("\nSelect a Cabinet:");
            PromptEntityResult res = doc.Editor.GetEntity(opt);

            if (res.Status == PromptStatus.OK)
            {

                //Get the selected object

                long[] cabinetHandles = new long[1] { res.ObjectId.Handle.Value };

                var interaction = new Interaction();

                var selectedObject = interaction.GetAllFeatures(cabinetHandles);
                // The alias check is an exact string comparison, so a controller with any other
                // alias is rejected as not a PLUS+ cabinet.
                if (selectedObject.Count() == 1 && selectedObject.ElementAt(0) is Controller && selectedObject.First().Alias == "P+ Controller")
                {
                    try
                    {
                        var controller = (Controller)selectedObject.ElementAt(0);
                     
                        // GetAllFeatures with no arguments returns every feature, not just the
                        // controller. The analysis follows the network, so all connected features
                        // need current data before it runs.
                        GetLatestFeatureChanges(interaction.GetAllFeatures());
                        logger.Debug("Latest features retrieved from drawing entities.");

                        if (buildVersion)
                        {
                            // The issue number is the controller's current version plus one. For
                            // example, version 3 gives a prompt for issue 4, and Yes calls
                            // Analyse(controller, 4).
                            int newVersion = KSProperties.GetCabinetVersion(controller) + 1;
                            
                            var options = new PromptKeywordOptions($"This will build and set entity data for this network at issue {newVersion}. Continue?");
                            options.Keywords.Add("Yes");
                            options.Keywords.Add("No");
                            // With No as the default, pressing Enter declines the build.
                            options.Keywords.Default = "No";

                            PromptResult versionOutputDecision = editor.GetKeywords(options);

                            // Escape gives a non-OK status. The method then falls through to
                            // return null without logging.
                            if (versionOutputDecision.Status == PromptStatus.OK)
                            {
                                if (versionOutputDecision.StringResult == "Yes")
                                {
                                    NetworkAnalyser networkAnalyser = new NetworkAnalyser();
                                    return networkAnalyser.Analyse(controller, newVersion);
                                }
                                else
                                {
                                    logger.Debug("User cancelled build of issue {0}.", newVersion);
                                }
                            }

                        }
                        else
                        {
                            NetworkAnalyser networkAnalyser = new NetworkAnalyser();
                            return networkAnalyser.Analyse(controller);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // These two exception types show a user warning about the product list.
                        // Any other exception is only logged, and in both cases the method returns
                        // null.
                        if (ex is MissingProductDataException || ex is BoxSignAllocationException)
                        {
                            logger.Error(ex, "There was a problem that could be related to an out-of-date Product List.");
                            StatusBarHelper.WriteStatusBubble("Cabinet Selection", $"There was an error during processsing: one or more included items in the drawing do not match the product list.", Autodesk.AutoCAD.Windows.IconType.Warning);
                        }
                        else
                        {
                            logger.Error(ex, "There was an exception during processing.");                         
                        }
                    }
           

                   
                }
                else
                {
                    // A wrong entity gets a status bubble here, unlike a cancelled pick, which
                    // returns null without one.
                    StatusBarHelper.WriteStatusBubble("Cabinet Selection", $"The selection was not a PLUS+ cabinet.", Autodesk.AutoCAD.Windows.IconType.Information);
                    return null;
                }
            }
            // Reached when the entity pick is cancelled, the build is declined, or an exception
            // was caught above.
            return null;
        }
        /// <summary>
        /// Refreshes each feature in order. An empty sequence does nothing.
        /// </summary>
        private void GetLatestFeatureChanges(IEnumerable<Feature> features)
        {
            foreach (var feature in features)
                feature.GetLatestChanges();
        }

    }
}
