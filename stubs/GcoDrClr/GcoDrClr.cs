// Stand-in for the native CAD translator GcoDrClr: it holds no CAD reader, so every CAD input is refused.
using System;

namespace GcoDrClr
{
    public static class GcoDrClr
    {
        static bool smallScale = true;

        public static bool RunBellelinXmlConversion(string bellelinFilePath, string outFilePath, string rootName, string leafFilePath, string subAssyFilePath, string[] args, string pmiXmlFilePath)
        {
            Console.WriteLine("  GcoDrClr stand-in: no CAD translator, cannot convert '{0}'", bellelinFilePath);
            return false;
        }

        public static void CountBellelinTriangles(string bellelinFilePath, string leafFilePath, string subAssyFilePath, string[] args)
        {
            Console.WriteLine("  GcoDrClr stand-in: no CAD translator, cannot count '{0}'", bellelinFilePath);
        }

        public static void SetSmallScale(bool on)
        {
            smallScale = on;
        }
    }
}
