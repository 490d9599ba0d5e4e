namespace MeltaLio.Common.Machine.Sync
{
    /// <summary>
    /// Delegate template for anyone to determine if the copying process must terminate or not.
    /// Return false from the delegate to stop the copy obviously.
    /// </summary>
    /// <returns></returns>
    public delegate bool CheckAbortDelegate();

    /// <summary>
    /// template to read a block of data from a file / some location
    /// </summary>
    /// <param name="offset"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    public delegate byte[] ReadFromFileDelegate(long offset, int length);

    /// <summary>
    /// Write a block of data to a file / somewhere
    /// </summary>
    /// <param name="data"></param>
    /// <param name="offset"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    public delegate bool WriteToFileDelegate(byte[] data, int offset, int length);

    /// <summary>
    /// Send messages to the UI / the user that we are syncing some amount of data
    /// </summary>
    /// <param name="offset"></param>
    public delegate void UpdateFileProgress(long offset);
}
