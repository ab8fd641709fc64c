/*
 * Kinds of minidump content. Normal is zero, and every other member is a distinct power of two
 * from 0x1 to 0x8000, so members combine with bitwise OR; for example, WithDataSegs |
 * WithHandleData gives 0x5. There is no [Flags] attribute, so ToString on such a combination
 * prints the number instead of the names.
 */
namespace MIRONO.Presentation.Infrastructure.Diagnostics
{
    public enum MiniDumpType
    {
        Normal = 0x00000000,

        WithDataSegs = 0x00000001,

        WithFullMemory = 0x00000002,

        WithHandleData = 0x00000004,

        FilterMemory = 0x00000008,

        ScanMemory = 0x00000010,

        WithUnloadedModules = 0x00000020,

        WithIndirectlyReferencedMemory = 0x00000040,

        FilterModulePaths = 0x00000080,

        WithProcessThreadData = 0x00000100,

        WithPrivateReadWriteMemory = 0x00000200,

        WithoutOptionalData = 0x00000400,

        WithFullMemoryInfo = 0x00000800,

        WithThreadInfo = 0x00001000,

        WithCodeSegs = 0x00002000,

        WithoutAuxiliaryState = 0x00004000,

        WithFullAuxiliaryState = 0x00008000

    }
}
