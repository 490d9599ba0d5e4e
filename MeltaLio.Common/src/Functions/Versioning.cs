using System;
using System.Reflection;

namespace MeltaLio.Common.Functions
{
    public class Versioning
    {
        private Version gVersion;
        public enum EnumDevelopmentStage
        {
            Alpha = 0,
            Beta,
            RC,
            Stable
        }

        public Versioning(Version ver)
        {
            gVersion = ver;
        }

        public Versioning()
        {
            // The assembly full name has the form Name, Version=a.b.c.d, and so on. The second
            // comma part is split on = and its right side is parsed. If parsing fails, gVersion
            // stays null.
            string[] ex = Assembly.GetCallingAssembly().FullName.Split(new char[] { ',' });
            ex = ex[1].Split(new char[] { '=' });
            try
            {
                gVersion = new Version(ex[1]);
            }
            catch(Exception)
            {
            }
        }

        public int Major
        {
            get { return gVersion.Major; }
        }

        public int Minor
        {
            get { return gVersion.Minor; }
        }

        public int Release
        {
            get { return gVersion.Build;}
        }

        public EnumDevelopmentStage DevelopmentStage
        {
            // A Revision outside 0 to 3, such as -1 for a two- or three-part version, gives an
            // unnamed stage that formats as its number.
            get { return (EnumDevelopmentStage)gVersion.Revision; }
        }

        /// <summary>
        /// ToString uses a default format of major.minor.build.devstage
        /// </summary>
        /// <returns>major.minor.build.devstage</returns>
        public override string ToString()
        {
            return String.Format("{0}.{1}.{2}.{3}", gVersion.Major, gVersion.Minor, gVersion.Build, DevelopmentStage);
        }

        public string ToString(string format)
        {
            return String.Format(format, gVersion.Major, gVersion.Minor, gVersion.Build, DevelopmentStage);
        }

        public string ToNumberString()
        {
            return String.Format("{0}.{1}.{2}.{3}", gVersion.Major, gVersion.Minor, gVersion.Build, gVersion.Revision);
        }
    }
}
