/*
 * Plain value types that describe protocol steps by name and hold their commands, each with a
 * hidden flag.
 */
using System.Collections.Generic;

namespace Xfe.View.Base.ViewModel.Summary
{
    public struct ProtocolInstructions
    {
        public string InstructionName { get; set; }
        public bool IsHidden { get; set; }
        /// <summary>
        /// Null in a default instance, so check it before enumerating.
        /// </summary>
        public List<ProtocolCommands> Commands { get; set; }
    }

    public struct ProtocolCommands
    {
        public string CommandName { get; set; }
        public string CommandType { get; set; }
        public string CommandIcon { get; set; }
        public bool IsHidden { get; set; }
    }
}
