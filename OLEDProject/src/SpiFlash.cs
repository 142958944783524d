using System;
using System.Collections.Generic;

namespace OLEDProject
{
    /// <summary>
    /// The files of a generation-2 board, kept in its SPI flash under full names such as
    /// "B:\SlidesShow.scr" or "B:\slides\cat". Everything goes through VcomCommands.
    /// </summary>
    public class SpiFlash
    {
        private VcomCommands vcom;

        public SpiFlash(ref VcomCommands vcomm)
        {
            vcom = vcomm;
        }

        /// <summary>
        /// FILE dir gives one "slot,name,length" line per stored file.
        /// </summary>
        private List<string[]> Dir()
        {
            List<string[]> entries = new List<string[]>();
            foreach (string line in vcom.FileDir())
            {
                string[] fields = line.Split(',');
                if (fields.Length == 3)
                    entries.Add(fields);
            }
            return entries;
        }

        /// <summary>
        /// The slot that holds name, or -1.
        /// </summary>
        public int Exist(string name)
        {
            foreach (string[] entry in Dir())
                if (entry[1] == name)
                    return int.Parse(entry[0]);
            return -1;
        }

        /// <summary>
        /// The file's bytes, or an empty array when it is absent.
        /// </summary>
        public byte[] Read(string name)
        {
            int slot = Exist(name);
            if (slot < 0)
                return new byte[0];
            vcom.VcmdFile("FILE use " + slot);
            // "name,size:length,sum:OK"
            string[] fields = vcom.VcmdFile("FILE info").Split(',');
            int length = int.Parse(fields[1].Split(':')[1]);
            return vcom.FileRead(length);
        }

        /// <summary>
        /// Stores data under name; a file of the same name is replaced.
        /// </summary>
        public void Write(string name, ref byte[] data)
        {
            int checksum = vcom.FileCheckSum(ref data);
            vcom.VcmdFile("FILE new " + checksum.ToString("X2") + " " + data.Length + " " + name);
            vcom.FileWrite(ref data);
        }

        public void Delete(string name)
        {
            int slot = Exist(name);
            if (slot < 0)
                return;
            vcom.VcmdFile("FILE use " + slot);
            vcom.VcmdFile("FILE del");
        }

        /// <summary>
        /// The names of the files below dir, without the leading dir and "\".
        /// </summary>
        public string[] FindSlides(string dir)
        {
            string prefix = dir + "\\";
            List<string> names = new List<string>();
            foreach (string[] entry in Dir())
                if (entry[1].StartsWith(prefix))
                    names.Add(entry[1].Substring(prefix.Length));
            return names.ToArray();
        }

        /// <summary>
        /// The full name of the first .gav file, or "".
        /// </summary>
        public string GetVideoFile()
        {
            foreach (string[] entry in Dir())
                if (entry[1].EndsWith(".gav"))
                    return entry[1];
            return "";
        }

        /// <summary>
        /// Commits the file table.
        /// </summary>
        public void SaveInfo()
        {
            vcom.VcmdFile("FILE save");
        }
    }
}
