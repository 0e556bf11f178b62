// Stand-in for the USB bus: the units that are plugged in, one a line in the text file named by
// the environment variable USB_UNITS (default usb-units.txt in the working directory); '#' starts
// a comment. The README gives the line format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace UsbLibrary
{
    public static class UsbUnits
    {
        private static List<UsbUnit> units = new List<UsbUnit>();
        private static string loadedPath;
        private static string lastText;
        private static Timer watchTimer;
        private static event Action changed;

        /// <summary>
        /// Raised when the file changes or a unit restarts under another identity.
        /// </summary>
        internal static event Action Changed
        {
            add
            {
                changed += value;
                if (watchTimer == null)
                {
                    lastText = ReadText();
                    watchTimer = new Timer(Watch, null, 500, 500);
                }
            }
            remove { changed -= value; }
        }

        public static string FilePath
        {
            get { return Path.GetFullPath(Environment.GetEnvironmentVariable("USB_UNITS") ?? "usb-units.txt"); }
        }

        /// <summary>
        /// The units plugged in at the last check.
        /// </summary>
        public static List<UsbUnit> Plugged
        {
            get { return units; }
        }

        private static string ReadText()
        {
            try
            {
                return File.Exists(FilePath) ? File.ReadAllText(FilePath) : "";
            }
            catch (IOException)
            {
                return lastText;
            }
        }

        private static void Watch(object state)
        {
            string text = ReadText();
            if (text != lastText)
            {
                lastText = text;
                changed?.Invoke();
            }
        }

        /// <summary>
        /// Reads the file; a unit keeps its state while its line stays as it is.
        /// </summary>
        private static void Load()
        {
            string path = FilePath;
            if (path != loadedPath)
            {
                units.Clear();
                loadedPath = path;
            }
            List<UsbUnit> now = new List<UsbUnit>();
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = raw.Split('#')[0].Trim();
                if (line == "")
                {
                    continue;
                }
                UsbUnit unit = units.Find(u => u.Line == line && !now.Contains(u));
                now.Add(unit ?? UsbUnit.Parse(line));
            }
            units = now;
        }

        internal static UsbUnit Find(int vid, int pid, int usbInterface)
        {
            Load();
            return units.Find(u => u.VendorId == vid && u.ProductId == pid && u.Interface == usbInterface);
        }

        internal static bool IsPlugged(UsbUnit unit, int vid, int pid, int usbInterface)
        {
            return units.Contains(unit) && unit.VendorId == vid && unit.ProductId == pid && unit.Interface == usbInterface;
        }

        /// <summary>
        /// Writes a unit's new state over its line, as flash keeps it; a new identity is seen as a
        /// removal and an arrival.
        /// </summary>
        internal static void Store(UsbUnit unit, string oldLine, bool restarted)
        {
            string[] lines = File.ReadAllLines(loadedPath);
            int index = Array.FindIndex(lines, l => l.Split('#')[0].Trim() == oldLine);
            if (index >= 0)
            {
                int comment = lines[index].IndexOf('#');
                lines[index] = unit.Line + (comment >= 0 ? "  " + lines[index].Substring(comment) : "");
                File.WriteAllLines(loadedPath, lines);
            }
            if (restarted)
            {
                changed?.Invoke();
            }
        }
    }
}
