/*
 * Pairs a parameter name with its numeric value as a mutable value type.
 */
namespace MIRONO.Client.Domain.Assay
{    
    public struct ExtraParameterInfo
    {
        public string Name;
        public double Value;
    }
}
