/*
 * Mutable record of a requested change to one protocol instruction, chosen by index, with two
 * untyped parameters and a ChangeDone flag.
 */
using System;
using Xfe.Instrument.Controller.Enums;

public class XFEProtocolInstructionChangeRequest
{
    public ProtocolChangeType Type;
    public int InstructionIndex;
    public ModificationType ModificationType;
    public object Parameter;
    public object Parameter2;
    public bool ChangeDone;
}
