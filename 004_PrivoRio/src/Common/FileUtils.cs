namespace PrivoRio.Common
{
    /// <summary>
    /// The file helpers of SydeDex.common.FileUtils (compiled into this library), under the
    /// name the signing parts call.
    /// </summary>
    public class FileUtils : SydeDex.common.FileUtils
    {
    }
}
