/*
 * Builds a zipped site-layout package for one cabinet: an "as designed" XML configuration, an "as
 * installed" copy of it, and an XML file holding the SHA-256 hashes of both. Generate settles the
 * output folder, asking with a folder picker when none was given, then CreateSitePackZip writes
 * everything into a scratch folder under the system temp path, zips it and removes the folder. The
 * configuration lists the CICs with their PSU states, then one node per pole-mounted piece of
 * equipment in pole-ID order, then the recorded node IDs that this run did not write. CreateNode
 * adds each ID it writes to currentlyUsedNodeIDs, and the deletedNodes section reads that list, so
 * node writing must come first. CicConnectionCombination and PartEntry are small value holders.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace PlusPlusPlugin
{
    /// <summary>
    /// Each instance works on one cabinet and drawing. currentlyUsedNodeIDs is never cleared, so
    /// IDs written by an earlier Generate call on the same instance stay in it for later calls.
    /// </summary>
    public class SiteLayoutGenerator
    {
        /// <summary>
        /// Name of the scratch folder under the temp path. It is deleted and recreated on every
        /// run, so its old contents never reach the zip.
        /// </summary>
        private const string SiteLayoutDirectory = "SiteLayout";
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// CreateSiteLayoutHashFile repeats these two file names as literals, so renaming either
        /// constant means changing those literals as well.
        /// </summary>
        private const string SiteAsDesignedXmlFileName = "Site_Config_As_Designed.xml";
        private const string SiteAsInstalledXmlFileName = "Site_Config_As_Installed.xml";
        private const string SiteHashFileName = "Hash.xml";
        /// <summary>
        /// The as-installed copy is made by replacing every occurrence of this text anywhere in the
        /// file, not only inside configType. Any other value that contains it is changed as well.
        /// </summary>
        private const string ConfigTypeAsDesigned = "as_designed";
        private const string ConfigTypeAsInstalled = "as_installed";

        private readonly Cabinet cabinet;
        private readonly string drawingName;
        /// <summary>
        /// Holds cabinet.Version when the build flag is set, otherwise 0. A value of 0 keeps the
        /// build label out of the zip name and is written into the buildVersion element as "0".
        /// </summary>
        private readonly int buildVersion;
        /// <summary>
        /// Not readonly because Generate stores the folder chosen in the dialog here, and later
        /// calls reuse it without asking again.
        /// </summary>
        private string outputDirectory;
        /// <summary>
        /// Fills up as nodes are written and is then compared with the cabinet's recorded
        /// identifiers to find deleted nodes.
        /// </summary>
        private readonly List<string> currentlyUsedNodeIDs = new List<string>();

        /// <summary>
        /// Passing null for outputDirectory makes Generate prompt for a folder. When build is set,
        /// the cabinet's version is taken now, at construction, and is not reread later.
        /// </summary>
        public SiteLayoutGenerator(Cabinet cabinet, string drawingName, string outputDirectory = null, bool build = false)
        {
            this.cabinet = cabinet;
            this.drawingName = drawingName;
            this.outputDirectory = outputDirectory;
            this.buildVersion = build ? cabinet.Version : 0;
        }

        /// <summary>
        /// Ends quietly with nothing written if the user cancels the folder picker. Otherwise it
        /// always delegates to CreateSitePackZip with the settled folder.
        /// </summary>
        public void Generate()
        {
            if (outputDirectory == null)
            {

                using (var dialog = new CommonOpenFileDialog
                {
                    IsFolderPicker = true,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                })
                {
                    if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                    {
                        outputDirectory = dialog.FileName;
                        // This message is logged before the package is actually written, so it
                        // also appears when zipping fails afterwards.
                        logger.Debug("Site Layout file generated at {0}.", dialog.FileName);
                    }
                    else
                    {
                        return;
                    }
                }
            }

            CreateSitePackZip(outputDirectory);
        }

        /// <summary>
        /// Writes one psu element. bool.ToString gives "True" or "False", and lower-casing turns
        /// that into the XML boolean form "true" or "false".
        /// </summary>
        private static void WritePsu(XmlWriter writer, string psuName, bool isEnabled)
        {
            writer.WriteStartElement("psu");
            writer.WriteElementString("psuNumber", psuName);
            writer.WriteElementString("enabled", isEnabled.ToString().ToLower());
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a cic element with its index, its redundancy mode and a fixed three-entry PSU
        /// list.
        /// </summary>
        private static void AddCic(XmlWriter writer, Cic cic)
        {
            writer.WriteStartElement("cic");
            {
                writer.WriteElementString("cicIndex", cic.ID.ToString());
                writer.WriteElementString("redundancyMod", cic.Cabinet.PowerRedundancy.ToString().ToLower());
                writer.WriteStartElement("psuList");
                {
                    // The first NumberOfPsu slots are enabled and the rest are disabled. For
                    // example, 2 gives psu1 true, psu2 true and psu3 false. A value of 0 or less
                    // disables all three, and any count above 3 is capped at three entries.
                    int enabledPsus = cic.Cabinet.GetPowerKitForCIC(cic).NumberOfPsu;
                    for (int i = 1; i <= 3; i++)
                    {
                        if (enabledPsus > 0)
                        {
                            WritePsu(writer, "psu" + i, true);
                            enabledPsus--;
                        }
                        else
                        {
                            WritePsu(writer, "psu" + i, false);
                        }
                    }
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// The phase element is written only when Phase is non-empty. The loop list is written only
        /// when at least one of the four names is not blank, which is what testing the
        /// concatenation shows. Each present name keeps its own fixed index, so if only the second
        /// name is set, one detectorInput with inputIndex 2 is written.
        /// </summary>
        private static void CreateSmartloopNode(XmlWriter writer, SmartloopNode node)
        {
            writer.WriteStartElement("smartloopData");

            if (!string.IsNullOrEmpty(node.Phase))
            {
                writer.WriteElementString("phase", node.Phase);
            }

            if (!string.IsNullOrWhiteSpace(node.LoopInputName1 + node.LoopInputName2 + node.LoopInputName3 + node.LoopInputName4))
            {
                writer.WriteStartElement("loopInputList");
                {
                    if (!string.IsNullOrWhiteSpace(node.LoopInputName1))
                    {
                        writer.WriteStartElement("detectorInput");
                        {
                            writer.WriteElementString("inputName", node.LoopInputName1);
                            writer.WriteElementString("inputIndex", 1.ToString());
                        }

                        writer.WriteEndElement();
                    }

                    if (!string.IsNullOrWhiteSpace(node.LoopInputName2))
                    {
                        writer.WriteStartElement("detectorInput");
                        {
                            writer.WriteElementString("inputName", node.LoopInputName2);
                            writer.WriteElementString("inputIndex", 2.ToString());
                        }

                        writer.WriteEndElement();
                    }

                    if (!string.IsNullOrWhiteSpace(node.LoopInputName3))
                    {
                        writer.WriteStartElement("detectorInput");
                        {
                            writer.WriteElementString("inputName", node.LoopInputName3);
                            writer.WriteElementString("inputIndex", 3.ToString());
                        }

                        writer.WriteEndElement();
                    }

                    if (!string.IsNullOrWhiteSpace(node.LoopInputName4))
                    {
                        writer.WriteStartElement("detectorInput");
                        {
                            writer.WriteElementString("inputName", node.LoopInputName4);
                            writer.WriteElementString("inputIndex", 4.ToString());
                        }

                        writer.WriteEndElement();
                    }
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// The order matters. The configuration XML is written and closed, then copied and edited
        /// into the as-installed file, then both are hashed, and only then is the folder zipped.
        /// Hashing before the edit would record a hash that does not match the as-installed file.
        /// </summary>
        private void CreateSitePackZip(string siteLayoutOutputDirectory)
        {
            // The writer indents output and uses UTF-8 without a byte-order mark. The hashes are
            // computed over these exact bytes.
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            // The path is built with a literal backslash, so the layout assumes Windows path
            // separators.
            string tempSiteLayoutPath = Path.GetTempPath() + SiteLayoutDirectory + "\\";

            if (Directory.Exists(tempSiteLayoutPath))
            {
                Directory.Delete(tempSiteLayoutPath, true);
            }

            Directory.CreateDirectory(tempSiteLayoutPath);

            var asDesignedPath = tempSiteLayoutPath + SiteAsDesignedXmlFileName;

            using (XmlWriter writer = XmlWriter.Create(asDesignedPath, settings))
            {
                CreateAsDesignedXmlFile(writer);
            }

            var asInstalledPath = tempSiteLayoutPath + SiteAsInstalledXmlFileName;

            // The copy overwrites any existing file. The text edit that follows then changes only
            // the configType value, which is why both files are otherwise identical.
            File.Copy(asDesignedPath, asInstalledPath, true);

            // File.WriteAllText without an explicit encoding writes UTF-8 without a byte-order
            // mark, which matches the encoding used for the original.
            string text = File.ReadAllText(asInstalledPath);
            text = text.Replace(ConfigTypeAsDesigned, ConfigTypeAsInstalled);
            File.WriteAllText(asInstalledPath, text);

            // The hash file sits in the same scratch folder, so it is packed into the zip
            // alongside the two configurations.
            using (XmlWriter writer = XmlWriter.Create(tempSiteLayoutPath + SiteHashFileName, settings))
            {
                CreateSiteLayoutHashFile(writer, tempSiteLayoutPath);
            }

            // Gives drawingName.zip, or, for a build, drawingName followed by "_" and the
            // cabinet's BuildAndVersionFileLabel.
            string zipFileName = drawingName;

            if (buildVersion != 0)
            {
                zipFileName += string.Format("_{0}", cabinet.BuildAndVersionFileLabel);
            }

            string siteLayoutOutputPath = string.Format("{0}\\{1}.zip", siteLayoutOutputDirectory, zipFileName);

            // ZipFile.CreateFromDirectory throws if the target archive already exists, so any
            // previous package of the same name is removed first.
            if (File.Exists(siteLayoutOutputPath))
            {
                File.Delete(siteLayoutOutputPath);
            }

            // This overload stores the three files at the root of the archive, without the scratch
            // folder's own name.
            ZipFile.CreateFromDirectory(tempSiteLayoutPath, siteLayoutOutputPath);

            // If an earlier step throws, this delete is skipped and the scratch folder stays until
            // the next run clears it.
            Directory.Delete(tempSiteLayoutPath, true);
        }

        /// <summary>
        /// Writes a HASH root element with one lowercase-hex SHA-256 digest per configuration file.
        /// Both files must already be written and closed, because they are opened here for reading.
        /// </summary>
        private void CreateSiteLayoutHashFile(XmlWriter writer, string tempSiteLayoutPath)
        {
            writer.WriteStartDocument();

            writer.WriteStartElement("HASH");
            {
                writer.WriteElementString("AsDesigned", CreateHash(tempSiteLayoutPath + "\\Site_Config_As_Designed.xml"));
                writer.WriteElementString("AsInstalled", CreateHash(tempSiteLayoutPath + "\\Site_Config_As_Installed.xml"));
            }

            writer.WriteEndElement();

            writer.WriteEndDocument();
        }

        /// <summary>
        /// Opens the file with FileMode.Open, which throws if it is missing, hashes the whole
        /// stream and returns the digest as lowercase hex.
        /// </summary>
        private string CreateHash(string filePath)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Open))
            {
                fs.Position = 0;

                using (SHA256 sha256Hash = SHA256.Create())
                {
                    return ByteArrayToHexString(sha256Hash.ComputeHash(fs));
                }

            }
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, for example 0x0A becomes "0a". A 32-byte
        /// SHA-256 digest therefore becomes 64 characters.
        /// </summary>
        private string ByteArrayToHexString(byte[] bytes)
        {
            var hex = new StringBuilder(bytes.Length * 2);

            for (int i = 0; i < bytes.Length; i++)
            {
                hex.Append(bytes[i].ToString("x2"));
            }

            return hex.ToString();
        }

        /// <summary>
        /// Writes the whole siteData document in a fixed order: the header fields, then the drawing
        /// information, then the CIC list, then the node list, and last the deleted nodes.
        /// </summary>
        private void CreateAsDesignedXmlFile(XmlWriter writer)
        {
            // Passing true writes standalone="yes" in the XML declaration.
            writer.WriteStartDocument(true);

            writer.WriteStartElement("siteData");
            // Declares the xsi prefix so that the schema-location attribute below can use it.
            writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteAttributeString("xsi", "noNamespaceSchemaLocation", null, "SiteLayout.xsd");
            {
                // CreateSitePackZip swaps this literal for the as-installed value when it makes
                // the copy.
                writer.WriteElementString("configType", "as_designed");
                writer.WriteElementString("siteName", cabinet.SiteName);
                writer.WriteElementString("buildVersion", buildVersion.ToString());
                // The firmware part number and version are fixed values and are not taken from the
                // cabinet.
                writer.WriteElementString("fwPartNumber", "46059");
                writer.WriteElementString("fwMajorVersion", "20");
                writer.WriteElementString("fwMinorVersion", "0");
                writer.WriteElementString("lock", "enabled");
                writer.WriteStartElement("drawingInformation");
                {
                    writer.WriteElementString("authorName", cabinet.AuthorName);
                    writer.WriteElementString("authorEmail", string.Empty);
                    writer.WriteElementString("drawingNumber", drawingName);
                    writer.WriteElementString("revisionNumber", cabinet.RevisionNumber);
                }

                writer.WriteEndElement();
                writer.WriteStartElement("cicList");
                {
                    // Only the CICs of the top-level cabinet are listed here, while the node list
                    // below walks every cabinet in cabinet.Cabinets.
                    foreach (var cic in cabinet.Cics)
                    {
                        AddCic(writer, cic);
                    }
                }

                writer.WriteEndElement();

                writer.WriteStartElement("nodeList");
                // Flattens every pole into a tuple that keeps its cabinet, CIC and arm. This lets
                // the poles be sorted by pole ID across all cabinets while each node still knows
                // where it is connected.
                List<Tuple<Cabinet, Cic, Arm, Pole>> processedPoles = new List<Tuple<Cabinet, Cic, Arm, Pole>>();
                // Inside these loops, cabinet names the loop element and not the field. The
                // collection itself is read from the field.
                foreach (Cabinet cabinet in cabinet.Cabinets)
                {
                    foreach (Cic cic in cabinet.Cics)
                    {
                        foreach (Arm arm in cic.Connections)
                        {
                            foreach (Pole pole in arm.AllPoles)
                            {
                                processedPoles.Add(new Tuple<Cabinet, Cic, Arm, Pole>(cabinet, cic, arm, pole));
                            }
                        }
                    }
                }

                // The order is defined by StringNumberComparer. OrderBy is a stable sort, so poles
                // with equal IDs keep their traversal order.
                var orderedByPoleIdPoles = processedPoles.OrderBy(p => p.Item4.ID, new StringNumberComparer());
                foreach (var cabinetCicArmPole in orderedByPoleIdPoles)
                {
                    Cabinet cabinet = cabinetCicArmPole.Item1;
                    Cic cic = cabinetCicArmPole.Item2;
                    Arm arm = cabinetCicArmPole.Item3;
                    Pole pole = cabinetCicArmPole.Item4;
                    // Every mount on the pole is passed on. CreateNodes decides whether it
                    // produces zero, one or several nodes.
                    foreach (Equipment equipment in pole.PoleMounts)
                    {
                        CreateNodes(writer, cabinet.ID.ToString(), cic.ID.ToString(), arm.ID, pole, equipment);
                    }
                }

                writer.WriteEndElement();

                writer.WriteStartElement("deletedNodes");
                {
                    // Lists the identifiers recorded on the cabinet that were not written in this
                    // run. For example, recorded {N1, N2, N3} and written {N1, N3} gives N2.
                    // Except also drops duplicates. This only works because the nodeList above has
                    // already filled currentlyUsedNodeIDs.
                    foreach (string nodeID in cabinet.UsedNodeIdentifiers.Except(currentlyUsedNodeIDs))
                    {
                        writer.WriteElementString("id", nodeID);
                    }
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            writer.WriteEndDocument();
        }


        /// <summary>
        /// Chooses the nodes to write from the equipment's runtime type. Equipment whose NodeType
        /// is "n/a" is skipped, and any other type not tested here writes nothing.
        /// </summary>
        private void CreateNodes(XmlWriter writer, string cabinetID, string cicID, string armID, Pole pole, Equipment equipment)
        {
            if (equipment.NodeType.Equals("n/a")) { return; }
            if (equipment is SignalHead)
            {
                // A signal head yields one node per RagNode, in list order.
                foreach (var rag in ((SignalHead)equipment).RagNodes)
                {
                    CreateNode(writer, cabinetID, cicID, armID, pole, equipment, rag);
                }
            }
            else if (equipment is Nearside)
            {
                Nearside nearside = equipment as Nearside;
                // The nearside's own node is always written, even if its wait or PDU node is
                // missing below.
                CreateNode(writer, cabinetID, cicID, armID, pole, equipment, nearside.NearsideNode);

                // WaitPduNodeRequired takes precedence over PduRequired. When both are set, only
                // the combined wait node is written.
                if (nearside.WaitPduNodeRequired)
                {
                    if (nearside.WaitPduNode != null)
                    {
                        CreateNode(writer, cabinetID, cicID, armID, pole, equipment, nearside.WaitPduNode);
                    }
                    else
                    {
                        // A missing node is logged and skipped rather than thrown, so the rest of
                        // the file is still produced.
                        logger.Error("Tried to generate Pdu node data for a combined earside {0} on pole {1} but no WaitPduNode object exists.", equipment.EntityType, pole.ID);
                    }
                }
                else if (nearside.PduRequired)
                {
                    if (nearside.Pdu != null)
                    {
                        CreateNode(writer, cabinetID, cicID, armID, pole, equipment, nearside.Pdu.WaitPduNode);
                    }
                    else
                    {
                        // As above, a missing Pdu is logged and skipped, and generation carries
                        // on.
                        logger.Error("Tried to generate Pdu node data for a separated PDU nearside {0} on pole {1} but no Pdu object exists.", equipment.EntityType, pole.ID);
                    }
                }
            }
            else if (equipment is WaitPdu)
            {
                CreateNode(writer, cabinetID, cicID, armID, pole, equipment, ((WaitPdu)equipment).WaitPduNode);
            }
            else if (equipment is Smartloop)
            {
                CreateNode(writer, cabinetID, cicID, armID, pole, equipment, ((Smartloop)equipment).SmartloopNode);
            }


        }


        /// <summary>
        /// Writes one node element. The ID is recorded first so that the deletedNodes section
        /// leaves it out.
        /// </summary>
        private void CreateNode(XmlWriter writer, string cabinetID, string cicID, string armID, Pole pole, Equipment equipment, Node node)
        {
            writer.WriteStartElement("node");
            {
                currentlyUsedNodeIDs.Add(node.NodeIdentifier);

                writer.WriteElementString("id", node.NodeIdentifier);
                writer.WriteElementString("signalType", equipment.EntityType);

                // For a wait or PDU node, the nodeType comes from the equipment. SubType "wait"
                // gives "wait", and the three listed Type values give "pdu". In any other case no
                // nodeType element is written.
                if (node is WaitPduNode)
                {
                    if (equipment.SubType.Equals("wait"))
                    {
                        writer.WriteElementString("nodeType", "wait");
                    }
                    else if (equipment.Type.Equals("nearside+pdunode") || equipment.Type.Equals("nearside+pdu") || equipment.Type.Equals("pdu"))
                    {
                        writer.WriteElementString("nodeType", "pdu");
                    }
                }
                else
                {
                    // Every other node uses the equipment's NodeType string as it is.
                    writer.WriteElementString("nodeType", equipment.NodeType);
                }

                // The serial number is always written as an empty element.
                writer.WriteElementString("serialNumber", string.Empty);
                writer.WriteElementString("poleNumber", pole.ID);
                writer.WriteElementString("cabinetNumber", cabinetID);
                writer.WriteElementString("cicNumber", cicID);
                // The arm ID becomes the upper-cased comms channel.
                writer.WriteElementString("ctbCommsChannel", armID.ToUpper());
                // The spurredFrom value is chosen in this order. The PDU node of a combined
                // nearside points at the equipment's first node. Otherwise a pole on a spur uses
                // the spur's ID, and otherwise a smartloop uses its own SpurredFrom. In any other
                // case the element is left out.
                if (equipment.Type.Equals("nearside+pdunode") && node is WaitPduNode)
                {
                    writer.WriteElementString("spurredFrom", equipment.Nodes.First().NodeIdentifier);
                }
                else if(pole.IsOnSpur)
                {
                    writer.WriteElementString("spurredFrom", pole.Spur.ID);
                }
                else if (equipment is Smartloop)
                {
                    writer.WriteElementString("spurredFrom", ((Smartloop)equipment).SmartloopNode.SpurredFrom);
                }

                writer.WriteElementString("orderID", node.OrderID);
                writer.WriteElementString("text", node.NodeName);

                // The pcats option is written only for rag equipment whose node has a non-empty
                // PcatName. This relies on rag equipment always supplying a RagNode.
                if (equipment.NodeType == "rag" && ((RagNode)node).PcatName.Any())
                {
                    writer.WriteStartElement("options");
                    {
                        writer.WriteStartElement("option");
                        {
                            writer.WriteElementString("name", "pcats");

                            writer.WriteStartElement("args");
                            {
                                writer.WriteStartElement("arg");
                                {
                                    writer.WriteElementString("name", "DEVICE_NAME");
                                    writer.WriteElementString("value", ((RagNode)node).PcatName);
                                }

                                writer.WriteEndElement();
                            }

                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }

                writer.WriteStartElement("nodeSpecificData");
                {
                    // The nested data is chosen by the NodeType string, not by the runtime type.
                    // An unknown value is logged and leaves nodeSpecificData empty.
                    switch (equipment.NodeType)
                    {
                        case "rag":
                            CreateRagNode(writer, equipment as SignalHead, node as RagNode, pole);
                            break;
                        case "nearside":
                            // A wait or PDU node on a nearside follows the same precedence that
                            // CreateNodes uses to pick it.
                            if (node is WaitPduNode)
                            {
                                if (((Nearside)equipment).WaitPduNodeRequired)
                                {
                                    CreateWaitPduNode(writer, ((Nearside)equipment).WaitPduNode);
                                }
                                else if (((Nearside)equipment).PduRequired)
                                {
                                    CreateWaitPduNode(writer, ((Nearside)equipment).Pdu.WaitPduNode);
                                }
                            }
                            else
                            {
                                CreateNearsideNode(writer, equipment as Nearside);
                            }

                            break;
                        case "waitpdu":
                            CreateWaitPduNode(writer, ((WaitPdu)equipment).WaitPduNode);
                            break;
                        case "smartloop":
                            // A smartloop's data comes from the first entry of its Nodes list.
                            CreateSmartloopNode(writer, ((Smartloop)equipment).Nodes[0] as SmartloopNode);
                            break;
                        default:
                            logger.Error("Unknown equipment NodeType: {0}", equipment.NodeType);
                            break;
                    }
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes ragData. Drive outputs 1 to 3 depend on the head's kind, output 4 is written only
        /// for some subtypes, and the detector inputs, the 12 V box-sign outputs and the solar-cell
        /// state follow.
        /// </summary>
        private void CreateRagNode(XmlWriter writer, SignalHead signalHead, RagNode ragNode, Pole pole)
        {
            writer.WriteStartElement("ragData");
            {
                // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4
                // before the cast to int.
                writer.WriteElementString("orientation", ((int)Math.Round(signalHead.Orientation)).ToString());
                writer.WriteStartElement("driveOutputs1to3");
                {
                    // Box signs, countdowns and arrows use no RAG plates. Their phase is written
                    // only when it is non-empty.
                    if (signalHead.SubType == "boxsign" || signalHead.Type == "countdown" || signalHead.SubType == "arrow")
                    {
                        writer.WriteStartElement("noRagsUsed");
                        {
                            if (ragNode.Phase != string.Empty)
                            {
                                writer.WriteElementString("phase", ragNode.Phase.ToUpper());
                            }
                        }

                        writer.WriteEndElement();
                    }
                    else
                    {
                        // The red and green plates are always written. Amber is added only for
                        // Type "traffic", and each plate keeps its fixed output index, so a
                        // non-traffic head gives indices 1 and 3.
                        writer.WriteStartElement("ragsUsed");
                        {
                            writer.WriteElementString("phase", ragNode.Phase.ToUpper());

                            // An RLM channel of 0 leaves the element out.
                            if (ragNode.RlmChannelNumber != 0)
                            {
                                writer.WriteElementString("rlmChannelNumber", ragNode.RlmChannelNumber.ToString());
                            }

                            writer.WriteStartElement("ledPlateList");
                            {
                                writer.WriteStartElement("ledPlate");
                                {
                                    writer.WriteElementString("loadType", "ledPlate");
                                    writer.WriteElementString("driveOutputIndex", 1.ToString());
                                    writer.WriteElementString("ledColour", "red");
                                    if (!string.IsNullOrEmpty(ragNode.SwitchedSignForRed))
                                    {
                                        writer.WriteElementString("signName", ragNode.SwitchedSignForRed);
                                    }
                                }

                                writer.WriteEndElement();

                                if (signalHead.Type == "traffic")
                                {
                                    writer.WriteStartElement("ledPlate");
                                    {
                                        writer.WriteElementString("loadType", "ledPlate");
                                        writer.WriteElementString("driveOutputIndex", 2.ToString());
                                        writer.WriteElementString("ledColour", "amber");
                                        if (!string.IsNullOrEmpty(ragNode.SwitchedSignAmber))
                                        {
                                            writer.WriteElementString("signName", ragNode.SwitchedSignAmber);
                                        }
                                    }

                                    writer.WriteEndElement();
                                }

                                writer.WriteStartElement("ledPlate");
                                {
                                    writer.WriteElementString("loadType", "ledPlate");
                                    writer.WriteElementString("driveOutputIndex", 3.ToString());
                                    writer.WriteElementString("ledColour", "green");
                                }

                                writer.WriteEndElement();
                            }

                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                    }
                }

                writer.WriteEndElement();

                // Output 4 carries a green arrow. An arrow head uses its main phase, written here
                // without the upper-casing applied above, while ragg and toucan heads use
                // Phase4thOutput.
                if (signalHead.SubType == "ragg" || signalHead.SubType == "toucan" || signalHead.SubType == "arrow")
                {
                    writer.WriteStartElement("driveOutput4");
                    {
                        writer.WriteStartElement("greenArrow");
                        {
                            if (signalHead.SubType == "arrow")
                            {
                                writer.WriteElementString("phase", ragNode.Phase);
                            }
                            else
                            {
                                writer.WriteElementString("phase", ragNode.Phase4thOutput);
                            }

                            writer.WriteStartElement("ledPlate");
                            {
                                writer.WriteElementString("loadType", "ledPlate");
                                writer.WriteElementString("driveOutputIndex", 4.ToString());
                                writer.WriteElementString("ledColour", "green");
                            }

                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }

                // The names are tested with IsNullOrEmpty, so a whitespace-only name is written
                // here, unlike the smartloop inputs. Each name keeps its fixed index from 1 to 4.
                if (!string.IsNullOrEmpty(ragNode.DetectorInputName1) ||
                    !string.IsNullOrEmpty(ragNode.DetectorInputName2) ||
                    !string.IsNullOrEmpty(ragNode.DetectorInputName3) ||
                    !string.IsNullOrEmpty(ragNode.DetectorInputName4))
                {
                    writer.WriteStartElement("detectorInputList");
                    {
                        if (!string.IsNullOrEmpty(ragNode.DetectorInputName1))
                        {
                            writer.WriteStartElement("detectorInput");
                            {
                                writer.WriteElementString("inputName", ragNode.DetectorInputName1);
                                writer.WriteElementString("inputIndex", 1.ToString());
                            }


                            writer.WriteEndElement();
                        }

                        if (!string.IsNullOrEmpty(ragNode.DetectorInputName2))
                        {
                            writer.WriteStartElement("detectorInput");
                            {
                                writer.WriteElementString("inputName", ragNode.DetectorInputName2);
                                writer.WriteElementString("inputIndex", 2.ToString());
                            }


                            writer.WriteEndElement();
                        }

                        if (!string.IsNullOrEmpty(ragNode.DetectorInputName3))
                        {
                            writer.WriteStartElement("detectorInput");
                            {
                                writer.WriteElementString("inputName", ragNode.DetectorInputName3);
                                writer.WriteElementString("inputIndex", 3.ToString());
                            }


                            writer.WriteEndElement();
                        }

                        if (!string.IsNullOrEmpty(ragNode.DetectorInputName4))
                        {
                            writer.WriteStartElement("detectorInput");
                            {
                                writer.WriteElementString("inputName", ragNode.DetectorInputName4);
                                writer.WriteElementString("inputIndex", 4.ToString());
                            }


                            writer.WriteEndElement();
                        }
                    }

                    writer.WriteEndElement();
                }

                var boxSigns = ragNode.BoxSigns;
                // BoxSigns must have at least two slots, because slots 0 and 1 are read directly.
                // auxDevices appears when either slot is filled.
                if (boxSigns[0] != null || boxSigns[1] != null)
                {
                    writer.WriteStartElement("auxDevices");
                    {
                        if (boxSigns.Count() != 0)
                        {
                            writer.WriteStartElement("aux12VList");
                            {
                                for (int i = 0; i < 2; i++)
                                {
                                    var boxSign = boxSigns[i];
                                    if (boxSign != null)
                                    {
                                        writer.WriteStartElement("aux12V");
                                        {
                                            // The output index is the slot number plus one, so a
                                            // sign only in the second slot is written with
                                            // driveOutputIndex 2.
                                            writer.WriteElementString("driveOutputIndex", (i + 1).ToString());
                                            writer.WriteElementString("auxType", "regulatorySign");
                                            writer.WriteElementString("deviceName", boxSign.Name);
                                        }

                                        writer.WriteEndElement();
                                    }
                                }
                            }

                            writer.WriteEndElement();
                        }
                    }

                    writer.WriteEndElement();
                }

                // Any state other than Fitted is written as "not_fitted".
                if (ragNode.SolarCell == SolarCellState.Fitted)
                {
                    writer.WriteElementString("solarCell", "fitted");
                }
                else
                {
                    writer.WriteElementString("solarCell", "not_fitted");
                }
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes nearsideData from the equipment and its NearsideNode. The orientation is rounded
        /// in the same way as for RAG heads, and the phase is upper-cased.
        /// </summary>
        private void CreateNearsideNode(XmlWriter writer, Nearside nearside)
        {
            writer.WriteStartElement("nearsideData");
            {
                writer.WriteElementString("orientation", ((int)Math.Round(nearside.Orientation)).ToString());
                writer.WriteElementString("nearsideType", nearside.SubType);
                writer.WriteElementString("phase", nearside.NearsideNode.Phase.ToUpper());
                if (!string.IsNullOrEmpty(nearside.NearsideNode.SwitchedSignNameForRed))
                {
                    writer.WriteElementString("signName", nearside.NearsideNode.SwitchedSignNameForRed);
                }
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Produces the same waitPduData layout and value mapping as CreateWaitPduNode.
        /// </summary>
        private void CreateNearsidePduNode(XmlWriter writer, WaitPduNode waitPdu)
        {
            writer.WriteStartElement("waitPduData");
            {
                writer.WriteElementString("orientation", ((int)Math.Round(waitPdu.Orientation)).ToString());
                writer.WriteElementString("phase", waitPdu.Phase.ToUpper());
                if (!string.IsNullOrEmpty(waitPdu.PduWaitSwitchedSign))
                {
                    writer.WriteElementString("signName", waitPdu.PduWaitSwitchedSign);
                }

                // Normal maps to "loud", LoudAndQuiet to "quiet", and None or any other value to
                // "not_fitted".
                switch (waitPdu.AudibleOption)
                {
                    case AudibleType.Normal:
                        writer.WriteElementString("audible", "loud");
                        break;

                    case AudibleType.LoudAndQuiet:
                        writer.WriteElementString("audible", "quiet");
                        break;

                    case AudibleType.None:
                    default:
                        writer.WriteElementString("audible", "not_fitted");
                        break;
                }

                writer.WriteElementString("tactile", waitPdu.TactileRequired ? "fitted" : "not_fitted");

                writer.WriteElementString("pushButtonInputName", waitPdu.PduDetectorName);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Shared by stand-alone wait or PDU equipment and by the PDU nodes of nearsides. The phase
        /// is upper-cased, and the switched sign name is written only when it is non-empty.
        /// </summary>
        private void CreateWaitPduNode(XmlWriter writer, WaitPduNode waitPdu)
        {
            writer.WriteStartElement("waitPduData");
            {
                writer.WriteElementString("orientation", ((int)Math.Round(waitPdu.Orientation)).ToString());
                writer.WriteElementString("phase", waitPdu.Phase.ToUpper());
                if (!string.IsNullOrEmpty(waitPdu.PduWaitSwitchedSign))
                {
                    writer.WriteElementString("signName", waitPdu.PduWaitSwitchedSign);
                }

                // Normal maps to "loud", LoudAndQuiet to "quiet", and None or any other value to
                // "not_fitted".
                switch (waitPdu.AudibleOption)
                {
                    case AudibleType.Normal:
                        writer.WriteElementString("audible", "loud");
                        break;

                    case AudibleType.LoudAndQuiet:
                        writer.WriteElementString("audible", "quiet");
                        break;

                    case AudibleType.None:
                    default:
                        writer.WriteElementString("audible", "not_fitted");
                        break;
                }

                // The push-button input name is written without any check for an empty value.
                writer.WriteElementString("tactile", waitPdu.TactileRequired ? "fitted" : "not_fitted");

                writer.WriteElementString("pushButtonInputName", waitPdu.PduDetectorName);
            }

            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// An immutable pair of high-power and low-power arm counts, fixed at construction.
    /// </summary>
    public class CicConnectionCombination
    {

        private int highPowerArmCount;
        private int lowPowerArmCount;

        public CicConnectionCombination(int highPowerArmCount, int lowPowerArmCount)
        {
            this.highPowerArmCount = highPowerArmCount;
            this.lowPowerArmCount = lowPowerArmCount;
        }

        public int HighPowerArmCount { get => highPowerArmCount; }
        public int LowPowerArmCount { get => lowPowerArmCount; }
    }

    /// <summary>
    /// ProductRef is fixed at construction, while PartNumber and PartDescription can still be
    /// changed by code in the same assembly through their internal setters.
    /// </summary>
    public class PartEntry
    {
        public PartEntry(string productRef, string partNumber, string partDescription)
        {
            this.productRef = productRef;
            this.partNumber = partNumber;
            this.partDescription = partDescription;
        }

        private string productRef;
        private string partNumber;
        private string partDescription;

        public string ProductRef
        {
            get
            {
                return productRef;
            }
        }

        public string PartNumber
        {
            get
            {
                return partNumber;
            }

            internal set
            {
                partNumber = value;
            }
        }

        public string PartDescription
        {
            get
            {
                return partDescription;
            }

            internal set
            {
                partDescription = value;
            }
        }
    }
}
