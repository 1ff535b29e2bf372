using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Xml;

namespace Bririvia.TM5
{
    class TM5Settings
    {
        static TM5Settings s_current = null;

        /// <summary>
        /// Defaults that stay in effect when no file exists or an element is absent or unreadable.
        /// </summary>
        private TM5Settings()
        {
            this.TM5CalibrationType = 0;
            this.TM5CalibrationPoints = 1;
            this.TM5UseEye = 2;

            this.TM5CalibrationStartMode = 2;
            this.TM5CalibrationPointMoveSpeed = 1.0;
            this.TM5CalibrationPointColor = "#FF5CFF00";
            this.TM5CalibrationMargin = new Thickness(1);
        }
        public static TM5Settings Current
        {
            get
            {
                // Lazily created on first access and loaded once; this is not guarded against
                // concurrent first calls.
                if (s_current == null)
                {
                    s_current = new TM5Settings();
                    s_current.Load();
                }
                return s_current;
            }
        }

        public byte TM5CalibrationType { get; set; }
        public byte TM5CalibrationPoints { get; set; }
        public byte TM5UseEye { get; set; }

        public byte TM5CalibrationStartMode { get; set; }
        public double TM5CalibrationPointMoveSpeed { get; set; }
        public string TM5CalibrationPointColor { get; set; }
        public Thickness TM5CalibrationMargin { get; set; }

        public void Save()
        {

            try
            {
                XmlDocument doc = new XmlDocument();

                XmlElement appEle = doc.CreateElement("TM5Settings");
                doc.AppendChild(appEle);

                foreach (PropertyInfo prop in this.GetType().GetProperties())
                {
                    // Current has no setter, so this skips it; only the settable values are
                    // written.
                    if (!prop.CanWrite) continue;
                    appEle.AppendChild(CreateSettingPropertyElement(prop, doc));
                }



                string saveFile = GetSaveFilePath();
                string folder = Path.GetDirectoryName(saveFile);

                // doc.Save fails if the folder does not exist yet, as on the first run.
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                doc.Save(saveFile);
                ApplicationTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, "SettingSaved");

                ApplicationTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, "SettingSaved2");
            }
            catch (Exception ex)
            {
                ApplicationTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, ex.ToString());
            }

        }

        public XmlElement CreateSettingPropertyElement(PropertyInfo property, XmlDocument doc)
        {
            XmlElement element = doc.CreateElement(property.Name);

            // Save writes each value in the invariant culture and Load parses it back, so each
            // writable type here must round-trip through its string form. A null
            // TM5CalibrationPointColor would throw here and Save would log it as an error.
            object value = property.GetValue(this);
            element.InnerText = value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();

            return element;

        }

        public void Load()
        {

            try
            {
                string path = GetSaveFilePath();
                if (File.Exists(path))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(path);



                    PropertyInfo[] properties = this.GetType().GetProperties();

                    foreach (var node in doc.DocumentElement.ChildNodes)
                    {
                        if (node is XmlElement)
                        {
                            XmlElement element = (XmlElement)node;
                            // Element names are matched case-sensitively against property names, so
                            // renaming a property leaves its saved value unread and the default stays.
                            PropertyInfo prop = properties.FirstOrDefault(item => string.Compare(item.Name, element.Name) == 0);
                            if (prop != null)
                            {
                                // Any property type not converted below, such as the string colour, is
                                // assigned the raw text unchanged.
                                object value = element.InnerText;
                                if (prop.PropertyType == typeof(byte))
                                {
                                    // A value that fails to parse ends Load in the catch below,
                                    // so it and the values after it in the file keep their
                                    // defaults.
                                    value = byte.Parse(element.InnerText);
                                }
                                else if (prop.PropertyType == typeof(double))
                                {
                                    // Read in the invariant culture that Save writes it in.
                                    value = double.Parse(element.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture);
                                }
                                else if (prop.PropertyType == typeof(Thickness))
                                {
                                    ThicknessConverter c = new ThicknessConverter();
                                    // ThicknessConverter reads back the invariant comma-separated
                                    // text that Thickness.ToString produced in Save.
                                    value = c.ConvertFromInvariantString(element.InnerText);
                                }
                                else if (prop.PropertyType == typeof(string))
                                {
                                    // The string colour is converted by the calibration window;
                                    // text that it can't read ends Load here as above.
                                    ColorConverter.ConvertFromString(element.InnerText);
                                }
                                prop.SetValue(this, value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, ex.ToString());
            }
        }

        static string GetSaveFilePath()
        {
            return  Path.Combine(GetFolderPath(),  "Settings.xml");
        }

        public static string GetFolderPath()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The company and product names, when present, become nested folders under local
            // application data, giving a per-user path.
            var companyAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            if (companyAttributes != null && companyAttributes.Length > 0)
            {
                path = Path.Combine(path, (companyAttributes[0] as AssemblyCompanyAttribute).Company);
            }

            var productAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            if (productAttributes != null && productAttributes.Length > 0)
            {
                path = Path.Combine(path, (productAttributes[0] as AssemblyProductAttribute).Product);
            }

            return path;
        }
    }
}
