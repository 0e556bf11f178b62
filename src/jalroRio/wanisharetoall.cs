/*
 * Static helpers shared by the tool. They cover hex and byte conversion, MD5 over two concatenated
 * strings, block-wise string encryption and decryption through waniusb.aes, tagged values read
 * from init.cfg beside the executable, integrity checks on text firmware files, version and week
 * formatting, random bytes, and the additive checksum on every 64-byte USB packet. Each
 * configuration getter re-reads init.cfg with open_strfile and extracts its value with
 * get_fileline, falling back to a built-in default when the tag is missing. The language index is
 * the only mutable static state.
 */
using System;

namespace jalroRio
{
    internal class wanisharetoall
    {
        /// <summary>
        /// A different type from wanidef.this_info_t despite the shared name; for example, version
        /// is a string here.
        /// </summary>
        public struct this_info_t
        {
            public int deviceType;
            public byte hostIndex;
            public bool md5actvie;
            public bool dfumode;
            public string mac;
            public uint pid;
            public string name;
            public string sn;
            public string version;
            public byte batteryValue;
            public uint device_pid;
            public uint usbVersion;
        }

        /// <summary>
        /// Shared across the process, and get_language passes it to languageTable.
        /// </summary>
        public static int language = 0;
        public static void set_newLanguage(int lan)
        {
            language = lan;
            Console.WriteLine(language);
        }

        public static int get_languageIndex()
        {
            return language;
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte with no separator, so {0x0A, 0xFF} gives
        /// "0AFF". null gives an empty string.
        /// </summary>
        public static string ToHexString(byte[] bytes) //将HashCode(Byte[])转换为十六进制字符串
        {
            string byteStr = string.Empty;
            if (bytes != null)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    sb.Append(bytes[i].ToString("X2"));
                }
                byteStr = sb.ToString();
            }
            return byteStr;
        }

        /// <summary>
        /// Reverses ToHexString by reading digit pairs, so "0AFF" gives {0x0A, 0xFF}. A trailing
        /// odd character is ignored, and a non-hex pair makes byte.Parse throw.
        /// </summary>
        public static byte[] hexStringToBytes(string hexString)
        {
            byte[] buff = new byte[hexString.Length / 2];
            for (int i = 0; i < buff.Length; i++)
            {
                buff[i] = byte.Parse(hexString.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return buff;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of srcStr followed by wanistr and returns 32 uppercase hex
        /// characters.
        /// </summary>
        public static string get_md5(string srcStr, string wanistr)//获取文字字符串md5码
        {
            return ToHexString(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(srcStr + wanistr)));
        }

        /// <summary>
        /// Same digest as get_md5, returned as 16 raw bytes.
        /// </summary>
        public static byte[] get_md5byte(string srcStr, string wanistr)//获取文字字符串md5码
        {
            return System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(srcStr + wanistr));
        }

        /// <summary>
        /// Puts a one-byte length in front of the default-encoded text. Only the low 8 bits are
        /// kept, so lengths of 256 or more wrap. It then encrypts 16-byte blocks, zero-padding the
        /// last one, and joins each block's hex. For example, a 20-byte string becomes 21 bytes,
        /// which is two blocks.
        /// </summary>
        public static string get_aesencodeStr(string srcStr, byte[] key)
        {
            string tempstr = "";

            byte[] temp1 = System.Text.Encoding.Default.GetBytes(srcStr);
            byte[] temp = new byte[temp1.Length + 1];
            temp[0] = (byte)temp1.Length;
            Array.Copy(temp1, 0, temp, 1, temp1.Length);

            for (int i = 0; i < temp.Length;)
            {
                // Before each block, key[10] is set to the low byte of that block's offset (0, 16,
                // 32...). This changes the caller's key array and needs a key of at least 11
                // bytes.
                key[10] = (byte)(i & 0x00ff);
                byte[] temp2 = new byte[16];
                if (temp.Length - i >= 16)
                {
                    Array.Copy(temp, i, temp2, 0, 16);
                    i += 16;
                }
                else
                {
                    Array.Copy(temp, i, temp2, 0,temp.Length-i);
                    i = temp.Length;
                }

                waniusb.aes aes = new waniusb.aes();
                temp2 = aes.AES_Encrypt(temp2, key);

                tempstr += ToHexString(temp2);
            }

            return tempstr;
        }

        /// <summary>
        /// Accepts only non-empty hex text whose length is a multiple of 16 characters, and returns
        /// an empty string otherwise. Each 16-byte block is decrypted in place, with key[10] set to
        /// the block offset to match the encoder. The first byte then gives how many following
        /// bytes form the string.
        /// </summary>
        public static string get_aesdecodeStr(string srcStr, byte[] key)
        {
            string tempstr = "";
            if (srcStr != "" && srcStr.Length % 16 == 0)
            {
                byte[] temp1 = new byte[srcStr.Length / 2];
                for (int i = 0; i < temp1.Length; i++)
                {
                    string temp2 = srcStr.Substring(i * 2, 2);
                    temp1[i] = byte.Parse(temp2, System.Globalization.NumberStyles.HexNumber);
                }

                for (int i = 0; i < temp1.Length; i += 16)
                {
                    byte[] temp = new byte[16];
                    if (temp1.Length - i >= 16)
                    {
                        Array.Copy(temp1, i, temp, 0, 16);
                    }

                    key[10] = (byte)(i & 0x00ff);

                    waniusb.aes aes = new waniusb.aes();
                    temp = aes.AES_Decrypt(temp, key);
                    Array.Copy(temp, 0, temp1, i, 16);
                }

                byte[] temp3 = new byte[temp1[0]];
                Array.Copy(temp1, 1, temp3, 0, (temp1.Length < temp3.Length ? temp1.Length - 1 : temp3.Length));
                tempstr = System.Text.Encoding.Default.GetString(temp3);
            }
            return tempstr;
        }

        /// <summary>
        /// Returns directoryPath followed by the first file name that contains partfileName, or an
        /// empty string. The path is joined as given, so directoryPath needs a trailing separator.
        /// GetFiles has no guaranteed order, so with several matches the choice is not fixed.
        /// </summary>
        public static string get_wholdfilenameinDirectory(string directoryPath, string partfileName)
        {
            string realFilename = "";

            System.IO.DirectoryInfo theFolder = new System.IO.DirectoryInfo(directoryPath);
            theFolder.GetDirectories();

            foreach (System.IO.FileInfo file in theFolder.GetFiles())
            {
                if (file.Name.IndexOf(partfileName) >= 0)
                {
                    realFilename = directoryPath + file.Name;
                    break;
                }
            }

            return realFilename;
        }

        public static int get_usbDeviceVID()
        {
            int usbVID = 0x1915;
            string tempstr = open_strfile(AppDomain.CurrentDomain.BaseDirectory + "init.cfg");

            tempstr = get_fileline("@USBVID", tempstr);
            if (tempstr != "")
            {
                usbVID = int.Parse(tempstr, System.Globalization.NumberStyles.HexNumber);
            }

            return usbVID;
        }

        public static int get_usbDevicePID()
        {
            int usbPID = 0x8901;
            string tempstr = open_strfile(AppDomain.CurrentDomain.BaseDirectory + "init.cfg");

            tempstr = get_fileline("@USBPID", tempstr);
            if (tempstr != "")
            {
                usbPID = int.Parse(tempstr, System.Globalization.NumberStyles.HexNumber);
            }

            return usbPID;
        }

        public static int get_usbDongleVID()
        {
            int usbVID = 0x1915;
            string tempstr = open_strfile(AppDomain.CurrentDomain.BaseDirectory + "init.cfg");

            tempstr = get_fileline("@USBDFUVID", tempstr);
            if (tempstr != "")
            {
                usbVID = int.Parse(tempstr, System.Globalization.NumberStyles.HexNumber);
            }

            return usbVID;
        }

        public static int get_usbDonglePID()
        {
            int usbPID = 0x8901;
            string tempstr = open_strfile(AppDomain.CurrentDomain.BaseDirectory + "init.cfg");

            tempstr = get_fileline("@USBDFUPID", tempstr);
            if (tempstr != "")
            {
                usbPID = int.Parse(tempstr, System.Globalization.NumberStyles.HexNumber);
            }

            return usbPID;
        }

        public static string[] get_nonetwork(int lan)
        {
            string[] tempstr = new string[2];
            tempstr[0] = "";
            tempstr[1] = "";

            string temp = open_strfile(AppDomain.CurrentDomain.BaseDirectory + "init.cfg");

            string temp1 = get_fileline("@nonetwork" + lan.ToString(), temp);
            if (temp1 == "")
            {
                tempstr[0] = "Please check your network!";
                tempstr[1] = "Retry";
            }
            else
            {
                tempstr = temp1.Split('#');
            }
            return tempstr;
        }

        public static string get_infostr(string str, string head)
        {
            str = str.Replace("@enter", "\r\n");
            str = str.Replace(head, "");
            str = str.Remove(str.IndexOf(';'));

            return str;
        }

        public static string get_fileline(string head, string filestring)
        {
            string info = "";
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(head + "(.+);", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            System.Text.RegularExpressions.MatchCollection m = r.Matches(filestring);
            if (m.Count > 0)
            {
                info = wanisharetoall.get_infostr(m[0].Value, head);
            }

            return info;
        }

        /// <summary>
        /// Returns the whole file in the system default encoding, or an empty string when the file
        /// is missing. The reader is closed even if reading throws.
        /// </summary>
        public static string open_strfile(string wmp_file)
        {
            string tempstring = "";

            if (!(System.IO.File.Exists(wmp_file)))
            {
                return tempstring;
            }

            System.IO.StreamReader sr = new System.IO.StreamReader(wmp_file, System.Text.Encoding.Default);

            try
            {
                tempstring = sr.ReadToEnd();
            }

            finally
            {
                sr.Close();
            }

            return tempstring;
        }

        /// <summary>
        /// Returns the first 8 hex characters of get_md5 over str and a fixed suffix.
        /// </summary>
        public static string get_wchfilenameMD5(string str)
        {
            return wanisharetoall.get_md5(str, "wanihex666").Substring(0, 8);
        }

        /// <summary>
        /// Splits off the last '%' and the 32 characters after it. That tag must equal '%' plus the
        /// MD5 of the extensionless file name, the text before the '%', and a fixed suffix. The
        /// digest is uppercase, so a lowercase tag fails. Errors inside the try, such as a missing
        /// '%' or a short tail, give false. Opening a missing file throws.
        /// </summary>
        public static bool check_fileMD5(string filepath)
        {
            bool okflag = false;
            string fileName = filepath.Substring(filepath.LastIndexOf('\\') + 1);
            fileName = fileName.Remove(fileName.LastIndexOf('.'));

            System.IO.StreamReader sr = new System.IO.StreamReader(filepath, System.Text.Encoding.Default);
            string tempstr = "";

            try
            {
                tempstr = sr.ReadToEnd();
            }
            finally
            {
                sr.Close();
            }

            string tempstr1 = "";
            try
            {
                tempstr1 = tempstr.Substring(tempstr.LastIndexOf('%'), 33);
                tempstr = tempstr.Remove(tempstr.LastIndexOf('%'));
                string tempstr2 = '%' + wanisharetoall.get_md5(fileName + tempstr, "43143219978mzda900.zip");
                if (tempstr2 == tempstr1)
                {
                    okflag = true;
                }
            }
            catch
            {

            }

            return okflag;
        }

        /// <summary>
        /// Works on text already in memory. It strips both '\' and '/' directories, keeps the
        /// extension in the hashed name, compares the 32 characters after the last '%' without the
        /// '%', and uses its own suffix. Empty text returns false.
        /// </summary>
        public static bool check_hexFileMD5(string filepath, string fileStr)
        {
            bool okflag = false;
            string fileName = filepath.Substring(filepath.LastIndexOf('\\') + 1);
            fileName = fileName.Substring(fileName.LastIndexOf('/') + 1);
            if(fileStr== "")
            {
                return false;
            }
            string tempstr1 = "";
            try
            {
                tempstr1 = fileStr.Substring(fileStr.LastIndexOf('%')+1, 32);
                fileStr = fileStr.Remove(fileStr.LastIndexOf('%'));
                string tempstr2 = wanisharetoall.get_md5(fileName + fileStr, "tjrmwuqpmrpdlkfdspsm");
                if (tempstr2 == tempstr1)
                {
                    okflag = true;
                }
            }
            catch
            {

            }

            return okflag;
        }

        /// <summary>
        /// Same comparison as the one-argument overload, but on text already in memory, with '/'
        /// also treated as a separator.
        /// </summary>
        public static bool check_fileMD5(string filepath, string fileStr)
        {
            bool okflag = false;
            string fileName = filepath.Substring(filepath.LastIndexOf('\\') + 1);
            fileName = fileName.Substring(fileName.LastIndexOf('/') + 1);
            fileName = fileName.Remove(fileName.LastIndexOf('.'));

            if (fileStr == "")
            {
                return false;
            }
            
            string tempstr1 = "";
            try
            {
                tempstr1 = fileStr.Substring(fileStr.LastIndexOf('%'), 33);
                fileStr = fileStr.Remove(fileStr.LastIndexOf('%'));
                string tempstr2 = '%' + wanisharetoall.get_md5(fileName + fileStr, "43143219978mzda900.zip");
                if (tempstr2 == tempstr1)
                {
                    okflag = true;
                }
            }
            catch
            {

            }

            return okflag;
        }

        /// <summary>
        /// Week 1 runs up to the first Sunday, and later weeks begin on Mondays. days is that
        /// Sunday's day-of-year: 8 minus Jan 1's weekday, or 1 when Jan 1 is a Sunday. For example,
        /// when Jan 1 is a Monday, days = 7 and Jan 8 gives ceil(1/7) + 1 = 2, which is output as
        /// the two-digit year followed by "02".
        /// </summary>
        public static string get_currentWeek()
        {
            System.DateTime now = System.DateTime.Now;
            System.DateTime year = new System.DateTime(now.Year, 1, 1);
            int weekOfYear = Convert.ToInt32(System.DateTime.Parse(year.Year.ToString() + "-1-1").DayOfWeek);
            int days = weekOfYear == 0 ? 1 : (7 - weekOfYear + 1);
            int weekNum = Convert.ToInt32(Math.Ceiling((now.DayOfYear - days) / 7d)) + 1;

            return now.Year.ToString().Substring(2) + weekNum.ToString().PadLeft(2,'0');
        }

        /// <summary>
        /// Splits a decimal-packed version into millions, thousands and units. For example, 1002003
        /// becomes "1.2.3", and the parts are not zero-padded.
        /// </summary>
        public static string get_versionString(uint version)
        {
            return ((version / 1000000).ToString() + '.' + ((version % 1000000) / 1000).ToString() + '.' + (version % 1000).ToString());
        }

        /// <summary>
        /// Splits the value into its high byte, then the two low nibbles with no dot between them.
        /// For example, 0x0123 gives "1.23" and 0x1234 gives "18.34".
        /// </summary>
        public static string get_bcmVersionString(UInt16 version)
        {
            return ((version / (16 * 16)).ToString() + '.' + ((version % (16 * 16)) / 16).ToString() + ((version % 16).ToString()));
        }

        public static string get_language(string str)
        {
            return languageTable.get_languageText(str, language);
        }

        /// <summary>
        /// Fills the array from the system cryptographic generator. num 0 gives an empty array, and
        /// a negative num throws.
        /// </summary>
        public static byte[] getRNG(int num)
        {
            byte[] random = new byte[num];
            using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }

            return random;
        }

        /// <summary>
        /// Valid when the last byte equals 0xA1 minus the low byte of the sum of all earlier bytes,
        /// which means the whole packet sums to 0xA1 modulo 256. For example, a packet of 00 00 81
        /// then zeros sums to 0x81, so the last byte must be 0x20.
        /// </summary>
        public static bool isPacketRight(ref byte[] pData, int size)
        {
            uint temp = 0;
            for (int i = 0; i < size - 1; i++)
            {
                temp += pData[i];
            }
            byte temp2 = (byte)(temp & 0xff);
            return (pData[size - 1] == (byte)(0xa1 - temp2));

        }

        /// <summary>
        /// The byte at size-1 is left out of the sum, so it can be computed while that slot still
        /// holds zero or an old value.
        /// </summary>
        public static byte getPacketCrc(byte[] pData, int size)
        {
            uint temp = 0;
            for (int i = 0; i < size - 1; i++)
            {
                temp += pData[i];
            }
            byte temp2 = (byte)(temp & 0xff);
            return (byte)(0xa1 - temp2);
        }
    }
}
