/*
 * Ordered list of instructions that makes up a protocol; it is serialized with XmlSerializer and
 * deep-cloned one instruction at a time.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using MIRONO.Client.Domain.Assay.Protocol.Commands;


namespace MIRONO.Client.Domain.Assay.Protocol
{
    public class InstrumentProtocol : IDisposable
    {

        public InstrumentProtocol()
        {
            Instructions = new List<InstructionBase>();
        }

        public void Dispose()
            {
                    Instructions.Clear();
            }


        /// <summary>
        /// XmlSerializer writes each instruction under an element named for its concrete type and
        /// reads it back as that type. An instruction of any other derived type cannot be
        /// serialized.
        /// </summary>
        [XmlElement(typeof(CalibrationInstruction))]
        [XmlElement(typeof(MeasurementInstruction))]
        [XmlElement(typeof(CustomCycleInstruction))]
        [XmlElement(typeof(InjectionInstruction))]
        public List<InstructionBase> Instructions { get; set; }

 

        public object DeepClone()
        {
            // Calls each instruction's DeepClone, so the clone's list holds new instruction
            // objects.
            var logMap = (InstrumentProtocol)this.MemberwiseClone();
            logMap.Instructions = new List<InstructionBase>();
            foreach (var instruction in Instructions)
            {
                logMap.Instructions.Add((InstructionBase)instruction.DeepClone());
            }

            return logMap;
        }
    }
}
