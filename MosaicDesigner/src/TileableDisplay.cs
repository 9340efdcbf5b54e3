/*
 * Loads a catalogue of tileable display models from an XML file in the application's startup
 * folder into a static dictionary keyed by model, then hands out lookups and copies of those
 * entries. Init must run first, because Find and MakeType only read tilesList and return null when
 * it holds no matching model. A composite label, a model optionally followed by " (portrait)", is
 * reduced to the dictionary key plus an orientation flag before lookup. MakeType returns a fresh
 * instance copied from the stored template, so callers can change it without touching the shared
 * entry.
 */
using System;
using System.IO;
using System.Drawing;
using System.Xml;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data; //*** FOR VersionNotFoundException ONLY!

namespace MosaicDesigner
{
    public class TileableDisplay
    {
        /// Static list of tileable displays, keyed by model
        public static Dictionary<string, TileableDisplay> tilesList = new Dictionary<string, TileableDisplay>();
        public static bool UseBezelColorInDesignView = false;

        public string Model;
        public string Name;
        public Size Resolution;
        /// <summary>
        /// Outer size in millimetres, read from the size element.
        /// </summary>
        public SizeF mmOuter;
        /// <summary>
        /// Active-area size in millimetres, read from the active-area element.
        /// </summary>
        public SizeF mmInner;
        /// <summary>
        /// Position of the active area inside the outer size, in millimetres, read from the
        /// active-offset element.
        /// </summary>
        public PointF mmInsideOffset;
        /// <summary>
        /// Read from the rot attribute of the portrait element; stays 0 when that element is
        /// absent.
        /// </summary>
        public int PortraitAngle;

		public static void Init()
		{
            LoadMosaicDisplaysXML();
		}

        /// <summary>
        /// Returns the shared dictionary entry itself, not a copy, or null for an unknown model;
        /// bPortrait is set either way.
        /// </summary>
        public static TileableDisplay Find(string sCompositeName, out bool bPortrait)
        {
            string sDispName = ExtractTileModelFromCompositeName(sCompositeName, out bPortrait);

            //*** Locate the display object with the TileableDisplay collection
            if (tilesList.ContainsKey(sDispName)) return tilesList[sDispName];
            return null;
        }

        //*** sCompositeName consists of:
        //***     [TileableDisplay.Model] [(portrait)]
        public static string ExtractTileModelFromCompositeName(string sCompositeName, out bool bPortrait)
        {
            bPortrait = false;
            string sDispName = null;
            try
            {
                if (sCompositeName.Contains(" (portrait)"))
                {
                    bPortrait = true;
                    // Removes every occurrence of the suffix but keeps any other spaces, so unlike
                    // the branch below, text before the suffix is not cut at the first space.
                    sDispName = sCompositeName.Replace(" (portrait)", "");
                } else if (sCompositeName.Contains(" "))
                {
                    int i = sCompositeName.IndexOf(" ");
                    sDispName = sCompositeName.Substring(0, i);
                } else
                {
                    sDispName = sCompositeName;
                }
            }
            catch { }
            return sDispName;
        }

        /// <summary>
        /// A missing file loads nothing and shows no message. Any exception, including a bad number
        /// or a missing dimension attribute, stops reading and is shown in a message box, while
        /// displays added before it stay in tilesList.
        /// </summary>
        private static void LoadMosaicDisplaysXML()
        {
            try
            {
                //*** Set the full path
                string path = Application.StartupPath + "\\" + "VeltevanMosaicDisplays.xml";
                FileInfo fi = new FileInfo(path);
                if (fi.Exists)
                {
                    //*** Open the XML file for read access
                    XmlReaderSettings xSettings = new
                                        System.Xml.XmlReaderSettings();
                    xSettings.IgnoreComments = true;
                    xSettings.IgnoreWhitespace = true;

                    using (XmlReader reader = XmlReader.Create(path, xSettings))
                    {
                        TileableDisplay curDisplay = null;
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                if (reader.Name == "mosaic-displays")
                                {
                                    // Only revision "0" is accepted; a missing rev attribute also
                                    // fails this test because GetAttribute returns null.
                                    string s = reader.GetAttribute("rev");
                                    if (s != "0")
                                    {
                                        throw new VersionNotFoundException("Unknown file revision: " + s);
                                    }
                                }
                                else if (reader.Name == "display")
                                {
                                    string sModel = reader.GetAttribute("model");
                                    string sName = reader.GetAttribute("name");
                                    curDisplay = new TileableDisplay();
                                    curDisplay.Model = sModel;
                                    curDisplay.Name = sName;
                                    // Reads the children of this display until its closing tag, so
                                    // each dimension element is applied to the current display;
                                    // unknown child elements are skipped.
                                    while (reader.Read())
                                    {
                                        if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "display")
                                        {
                                            break;
                                        }
                                        if (reader.NodeType == XmlNodeType.Element)
                                        {
                                            string sw, sh;
                                            if (reader.Name == "resolution")
                                            {
                                                sw = reader.GetAttribute("w");
                                                sh = reader.GetAttribute("h");
                                                // Convert.ToInt32 turns a missing attribute (null)
                                                // into 0 but throws on non-numeric text.
                                                curDisplay.Resolution.Width = Convert.ToInt32(sw);
                                                curDisplay.Resolution.Height = Convert.ToInt32(sh);
                                            }
                                            else if (reader.Name == "size")
                                            {
                                                sw = reader.GetAttribute("w");
                                                sh = reader.GetAttribute("h");
                                                curDisplay.mmOuter.Width = ParseDimension(sw);
                                                curDisplay.mmOuter.Height = ParseDimension(sh);
                                            }
                                            else if (reader.Name == "active-area")
                                            {
                                                sw = reader.GetAttribute("w");
                                                sh = reader.GetAttribute("h");
                                                curDisplay.mmInner.Width = ParseDimension(sw);
                                                curDisplay.mmInner.Height = ParseDimension(sh);
                                            }
                                            else if (reader.Name == "active-offset")
                                            {
                                                string sx = reader.GetAttribute("x");
                                                string sy = reader.GetAttribute("y");
                                                curDisplay.mmInsideOffset.X = ParseDimension(sx);
                                                curDisplay.mmInsideOffset.Y = ParseDimension(sy);
                                            }
                                            else if (reader.Name == "portrait")
                                            {
                                                string strAngle = reader.GetAttribute("rot");
                                                curDisplay.PortraitAngle = Convert.ToInt32(strAngle);
                                            }
                                        }
                                    }
                                    // Removing first lets a duplicate model overwrite the earlier
                                    // entry instead of making Add throw.
                                    if (tilesList.ContainsKey(curDisplay.Model)) tilesList.Remove(curDisplay.Model);
                                    tilesList.Add(curDisplay.Model, curDisplay);
                                    curDisplay = null;
                                }
                            }
                        }
                    }
                }
            } catch(Exception exc)
            {
                MessageBox.Show("Exception:" + exc.Message);
            }
        }
        /// <summary>
        /// Strips a "mm" unit, so "523.5mm" becomes "523.5" before conversion by
        /// Veltevan.Utilities.str2sng. A null attribute makes Replace throw, which ends the load in
        /// the caller's catch.
        /// </summary>
        private static float ParseDimension(string sDim)
        {
            string sTemp = sDim.Replace("mm","");
            return Veltevan.Utilities.str2sng(sTemp);
        }

        /// <summary>
        /// An unknown or null type makes the indexer throw, which the catch turns into a null
        /// result.
        /// </summary>
        public static TileableDisplay MakeType(string sType)
        {
            try
            {
                TileableDisplay td = null;
                TileableDisplay tdTemplate = tilesList[sType];
                if (tdTemplate != null)
                {
                    td = new TileableDisplay(tdTemplate);
                }
                return td;
            } catch { return null; }
        }

        public TileableDisplay()
        {
        }
        /// <summary>
        /// Builds an independent instance from a catalogue entry; used by MakeType.
        /// </summary>
        public TileableDisplay(TileableDisplay template)
        {
            this.Copy(template);
        }

        /// Copy all property values from one instance to another, this one
        /// <param name="template">The one from which we will copy the property values</param>
        public void Copy(TileableDisplay template)
        {
            Model = template.Model;
            Name = template.Name;
            Resolution = template.Resolution;
            mmOuter = template.mmOuter;
            mmInner = template.mmInner;
            mmInsideOffset = template.mmInsideOffset;
            PortraitAngle = template.PortraitAngle;
        }
    }
}
