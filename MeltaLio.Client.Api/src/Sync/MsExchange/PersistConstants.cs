/*
 * Resolves the local Exchange cache folder under the common application data path, creating it
 * when asked.
 */
using System;
using System.IO;

using MeltaLio.Common.Functions;


namespace MeltaLio.Client.Api.Sync.MsExchange
{
   public class PersistConstants
   {
      private const string gRelPath = "|ZalsaRia|MsExchange|"; // must be same as exchange service

      public static string CachePath(bool create = true)
      {
         // '|' stands in for the separator, so one constant works on any platform; the result has
         // a leading and a trailing separator.
         string rp = gRelPath.Replace('|', Path.DirectorySeparatorChar);
         string path = PathUtils.GetCommonApplicationDataPath() + rp;
         if (create && !Directory.Exists(path))
         {
            Directory.CreateDirectory(path);
         }
         return path;
      }
   }
}
