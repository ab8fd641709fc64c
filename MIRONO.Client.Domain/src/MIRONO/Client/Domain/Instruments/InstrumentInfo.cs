/*
 * Holds fixed identifiers for each instrument variant: a short name suffix string and a Guid id
 * per variant. Xfe8Suffix and Xfe8hSuffix are both "PE", so only the Guid ids tell those two
 * variants apart. The suffixes are const, so other assemblies compile the values in and keep the
 * old text until they are rebuilt. Each Guid is parsed once, when the class is first used.
 */
using System;

namespace MIRONO.Client.Domain.Instruments
{
    public class InstrumentInfo
    {
        public const string Xfe24Suffix = "24";
        public const string Xfe24hSuffix = "24h";
        public const string Xfe96Suffix = "96";
        public const string Xfe96PSuffix = "96P";
        public const string Xfe96hSuffix = "96h";
        public const string RalriVikSuffix = "96Ph";
        public const string Xfe8Suffix = "PE";
        public const string Xfe8hSuffix = "PE";
        public const string Xfe24PSuffix = "24P";
        public const string Xfe24PhSuffix = "24Ph";

        public static Guid Xfe24Id = new Guid("59522478-a66d-4cd6-bb68-3597001d7193");
        public static Guid Xfe24hId = new Guid("9084fcd6-b419-4d7a-9eb5-53e579bd30a9");
        public static Guid Xfe96Id = new Guid("b4658cbe-352d-4f01-8dc2-0a6cddba2b89");
        public static Guid Xfe96PId = new Guid("723d9963-b411-4930-a6a3-eb157fb72abb");
        public static Guid Xfe96hId = new Guid("1d509d9d-c871-4eea-9b3c-5c3d99da4019");
        public static Guid RalriVikId = new Guid("910dcc06-4551-4fbc-9b05-ba4ad44461a1");
        public static Guid Xfe8Id = new Guid("b2128c40-ba7e-4ef1-ba1b-9bbccb5e5129");
        public static Guid Xfe8HId = new Guid("15060981-72d5-4c22-94ee-b4cf05d8d3f7");
        public static Guid Xfe24PId = new Guid("c1f41e85-096e-4965-bc64-ad940a2e98d7");
        public static Guid Xfe24PhId = new Guid("3c74fe5b-34e8-44c3-a9c0-7bf20f3a3bde");
    }
}
