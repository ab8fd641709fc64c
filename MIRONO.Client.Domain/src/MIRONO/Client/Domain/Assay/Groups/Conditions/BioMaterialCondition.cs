/*
 * Condition that carries a cell line; its deep clone gives the copy its own CellLine object.
 */
using MIRONO.Client.Domain.Library;


namespace MIRONO.Client.Domain.Assay.Groups.Conditions
{
    public class BioMaterialCondition : ConditionBase
    {

        #region Constructors

        public BioMaterialCondition()
        {
            CellLine = new CellLine();
        }

        #endregion

        #region Public properties and methods

        public CellLine CellLine { get; set; }

        /// <summary>
        /// MemberwiseClone keeps the original's Id and name. A null CellLine makes this throw
        /// NullReferenceException.
        /// </summary>
        public override object DeepClone()
        {
            var bioMaterialCondition = (BioMaterialCondition)this.MemberwiseClone();
            bioMaterialCondition.CellLine = (CellLine)CellLine.ShallowClone();
            return bioMaterialCondition;
        }

        #endregion
    }
}
