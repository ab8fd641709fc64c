// Stand-in for System.Data.SQLite.EF6's provider manifest: maps the store types of ProviderManifest.xml to the model's types and back.
using System.Data.Entity.Core;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Xml;

namespace System.Data.SQLite.EF6
{
    internal sealed class SQLiteProviderManifest : DbXmlEnabledProviderManifest
    {
        public SQLiteProviderManifest()
            : base(XmlReader.Create(typeof(SQLiteProviderManifest).Assembly.GetManifestResourceStream("System.Data.SQLite.EF6.ProviderManifest.xml")))
        {
        }

        /// <summary>
        /// Every information type gives null here; the real provider returns its store schema
        /// definition and mapping XML, which Entity Framework tools read a database's schema
        /// through.
        /// </summary>
        protected override XmlReader GetDbInformation(string informationType) => null;

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            var name = storeType.EdmType.Name.ToLowerInvariant();
            if (!StoreTypeNameToEdmPrimitiveType.TryGetValue(name, out var edmType))
            {
                throw new ArgumentException("The store type " + name + " is not known to the SQLite provider.");
            }
            switch (edmType.PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.String:
                    return MaxLength(storeType, out var length)
                        ? TypeUsage.CreateStringTypeUsage(edmType, true, false, length)
                        : TypeUsage.CreateStringTypeUsage(edmType, true, false);
                case PrimitiveTypeKind.Binary:
                    return MaxLength(storeType, out var size)
                        ? TypeUsage.CreateBinaryTypeUsage(edmType, false, size)
                        : TypeUsage.CreateBinaryTypeUsage(edmType, false);
                case PrimitiveTypeKind.DateTime:
                    return TypeUsage.CreateDateTimeTypeUsage(edmType, null);
                case PrimitiveTypeKind.Decimal:
                    return TypeUsage.CreateDecimalTypeUsage(edmType);
                default:
                    return TypeUsage.CreateDefaultTypeUsage(edmType);
            }
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var primitive = edmType.EdmType as PrimitiveType
                ?? throw new ArgumentException("Only primitive types are stored: " + edmType.EdmType.Name);
            string name;
            switch (primitive.PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Int64: name = "integer"; break;
                case PrimitiveTypeKind.Int32: name = "int"; break;
                case PrimitiveTypeKind.Int16:
                case PrimitiveTypeKind.SByte: name = "smallint"; break;
                case PrimitiveTypeKind.Byte: name = "tinyint"; break;
                case PrimitiveTypeKind.Boolean: name = "bit"; break;
                case PrimitiveTypeKind.Double: name = "real"; break;
                case PrimitiveTypeKind.Single: name = "float"; break;
                case PrimitiveTypeKind.Decimal: name = "decimal"; break;
                // Every string becomes nvarchar whatever its Unicode and FixedLength facets, and
                // GetEdmType marks every string as Unicode and not fixed-length; the real manifest
                // picks nchar, nvarchar, char or varchar from those facets.
                case PrimitiveTypeKind.String: name = "nvarchar"; break;
                case PrimitiveTypeKind.Binary: name = "blob"; break;
                case PrimitiveTypeKind.DateTime: name = "datetime"; break;
                case PrimitiveTypeKind.Guid: name = "uniqueidentifier"; break;
                default: throw new NotSupportedException("SQLite stores no " + primitive.PrimitiveTypeKind + ".");
            }
            var storeType = StoreTypeNameToStorePrimitiveType[name];
            switch (primitive.PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.String:
                    return MaxLength(edmType, out var length)
                        ? TypeUsage.CreateStringTypeUsage(storeType, true, false, length)
                        : TypeUsage.CreateStringTypeUsage(storeType, true, false);
                case PrimitiveTypeKind.Binary:
                    return MaxLength(edmType, out var size)
                        ? TypeUsage.CreateBinaryTypeUsage(storeType, false, size)
                        : TypeUsage.CreateBinaryTypeUsage(storeType, false);
                case PrimitiveTypeKind.DateTime:
                    return TypeUsage.CreateDateTimeTypeUsage(storeType, null);
                case PrimitiveTypeKind.Decimal:
                    return TypeUsage.CreateDecimalTypeUsage(storeType);
                default:
                    return TypeUsage.CreateDefaultTypeUsage(storeType);
            }
        }

        private static bool MaxLength(TypeUsage type, out int length)
        {
            length = 0;
            if (type.Facets.TryGetValue("MaxLength", false, out var facet) && !facet.IsUnbounded && facet.Value is int value)
            {
                length = value;
                return true;
            }
            return false;
        }
    }
}
