using System;

namespace MIRONO.Infrastructure.Exceptions
{
    /// <summary>An assay file cannot be read, written or found open as the file service needs.</summary>
    [Serializable]
    public class XfeFileException : XfeExceptionBase
    {
        public XfeFileException(string message) : base(message) { }
    }

    /// <summary>A file is not of the kind the operation needs.</summary>
    [Serializable]
    public class XfeFileWrongTypeException : XfeFileException
    {
        public XfeFileWrongTypeException(string fileName, string expectedType)
            : base(fileName + " is not an " + expectedType + " file.")
        {
        }
    }

    /// <summary>A file (of the kind named) does not carry the extension of that kind.</summary>
    [Serializable]
    public class XfeInvalidFileException : XfeFileException
    {
        public XfeInvalidFileException(string fileKind, string path)
            : base(fileKind + " file expected: " + path)
        {
        }
    }

    /// <summary>A file's content is of no kind the program knows (the unknown mark is named).</summary>
    [Serializable]
    public class XfeUnknownFileException : XfeFileException
    {
        public XfeUnknownFileException(string what, string path)
            : base("Unknown " + what + " in " + path)
        {
        }
    }

    /// <summary>An assay file that is already open in the session (FileName names it).</summary>
    [Serializable]
    public class XfeFileOpenException : XfeFileException
    {
        public XfeFileOpenException(string fileName) : base("File already open: " + fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }

    /// <summary>A CSV file that the plate import cannot read as an assay layout.</summary>
    [Serializable]
    public class XfeInvalidCSVFile : XfeFileException
    {
        public XfeInvalidCSVFile(string path) : base("Invalid CSV file: " + path) { }
    }

    /// <summary>An assay has no file name to save it under.</summary>
    [Serializable]
    public class XfeFileNotSpecifiedException : XfeFileException
    {
        public XfeFileNotSpecifiedException(string assayName)
            : base("No file name is given for assay " + assayName + ".")
        {
        }
    }

    /// <summary>A template of that name already exists and is not overwritten.</summary>
    [Serializable]
    public class XfeTemplateFileExistsException : XfeFileException
    {
        public XfeTemplateFileExistsException(string templateFileName)
            : base("The template " + templateFileName + " already exists.")
        {
        }
    }

    /// <summary>An older data file holds a CO2 assay, which is not imported.</summary>
    [Serializable]
    public class XfdImportCo2Data : XfeExceptionBase
    {
        public XfdImportCo2Data() : base("The data file holds a CO2 assay.") { }
    }

    /// <summary>The image database has not been configured.</summary>
    [Serializable]
    public class CycloneMissingDBException : XfeExceptionBase
    {
        public CycloneMissingDBException() : base("The image database is not configured.") { }
    }

    /// <summary>The image database refused a change or a query; field names the value at fault, where one is.</summary>
    [Serializable]
    public class CycloneDBException : XfeExceptionBase
    {
        public CycloneDBException(string message) : base(message) { }

        public CycloneDBException(string message, string field) : base(message + ": " + field) { }
    }
}
