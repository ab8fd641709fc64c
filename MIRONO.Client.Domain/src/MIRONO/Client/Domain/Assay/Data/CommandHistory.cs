/*
 * Plain data record for one executed command: the instruction and command names, the command's
 * index, its start and end times and a completion status string. Each value is exposed through a
 * get/set property with no checks.
 */
using System;

namespace MIRONO.Client.Domain.Assay.Data
{
        public class CommandHistory
        {
            private string _instructionName;                // instruction Name
            private string _commandName;                    // command name
            private int _commandIndex;                      // command index
            /// <summary>
            /// Both time fields stay at DateTime.MinValue until they are set, because that is the
            /// default of the DateTime value type.
            /// </summary>
            private DateTime _startTime;                      // start time
            private DateTime _endTime;                        // end time
            /// <summary>
            /// Stored as free text; the class does not limit which statuses are used.
            /// </summary>
            private string _completionStatus;                       // completion status

            public string InstructionName
            {
                set { _instructionName = value; }
                get { return _instructionName; }
            }


            public string CommandName
            {
                set { _commandName = value; }
                get { return _commandName; }
            }


            public int CommandIndex
            {
                set { _commandIndex = value; }
                get { return _commandIndex; }
            }


            public DateTime StartTime
            {
                set { _startTime = value; }
                get { return _startTime; }
            }


            public System.DateTime EndTime
            {
                set { _endTime = value; }
                get { return _endTime; }
            }


            public string CompletionStatus
            {
                set { _completionStatus = value; }
                get { return _completionStatus; }
            }
        }
    }
