/*
 * Four exception types for a bad well index, a list assigned with the wrong length, a tick that
 * falls in no rate range, and an exceeded loop iteration count.
 */
using System;

namespace XFECore
{
    public class InvalidWellIndexException: Exception
    {
        public InvalidWellIndexException(string message = null)
        {
        }
    }

    public class InvalidListSize: Exception
    {
        public InvalidListSize(string message = null)
        {
        }
    }

    public class DataDoesNotExistException: Exception
    {
        public DataDoesNotExistException(string message = null)
        {
        }
    }

    public class LoopIterationExceededException : Exception
    {
        public LoopIterationExceededException(string message = null)
        {
        }
    }
}
