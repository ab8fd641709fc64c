/*
 * Pairs a board address with a file name, both stored as passed in.
 */
using MIRONO.Client.Domain;

public class LoadFirmwareInfo
{
    public BoardAddress Board;
    public string FileName;

    public LoadFirmwareInfo(BoardAddress board, string fileName)
    {
        Board = board;
        FileName  = fileName;
    }
}
