/*
 * Parses an INI-style text file into an ordered list of named groups, each holding key/value items
 * in file order. Blank lines and lines starting with # are skipped. Lines before the first [name]
 * header go into a group named general, which is therefore always the first group even when empty.
 * Each header closes the current group and opens the next. Any exception while reading or parsing
 * makes the call return null.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace MeltaLio.Common.Functions
{
    public class UnixConfigFile
    {
        public class ConfigItem
        {
            public string Key = "";
            public string Value = "";
        }

        public class ConfigGroup
        {
            public string Name = "";
            public List<ConfigItem> Items = new List<ConfigItem>();
        }

        public class ConfigFile
        {
            public List<ConfigGroup> ItemGroups = new List<ConfigGroup>();
        }

        public static ConfigFile ReadUnixConfigFile(string path)
        {
            ConfigFile iConfig = new ConfigFile();
            try
            {
                ConfigGroup lGroup = new ConfigGroup();
                lGroup.Name = "general";
                foreach (string line in System.IO.File.ReadAllLines(path))
                {
                    string lLine = line.Trim();
                    if (lLine.Length > 0 && lLine[0] != '#')
                    {
                        // Trim removes every leading and trailing bracket, so [[x]] names the
                        // group x, while inner spaces stay: [ x ] gives " x ".
                        if (lLine[0] == '[' && lLine[lLine.Length - 1] == ']')
                        {
                            lLine = lLine.Trim(new Char[] { '[', ']' });
                            iConfig.ItemGroups.Add(lGroup);
                            lGroup = new ConfigGroup();
                            lGroup.Name = lLine;
                        }
                        else
                        {
                            ConfigItem lItem = new ConfigItem();
                            // Only the first "=" splits, so "k=a=b" gives the value "a=b".
                            String[] tmpstr = lLine.Split(new Char[] { '=' }, 2);
                            lItem.Key = tmpstr[0].Trim();
                            // A line without = becomes a key with an empty value, and duplicate
                            // keys and group names are kept as separate entries.
                            if (tmpstr.Length > 1)
                            {
                                lItem.Value = tmpstr[1].Trim();
                            }
                            lGroup.Items.Add(lItem);
                        }
                    }
                }
                iConfig.ItemGroups.Add(lGroup);
            }
            catch (Exception)
            {
                return null;
            }
            return iConfig;
        }
    }
}
