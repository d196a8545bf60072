/*
 * Signature for a quick-run routine that reports through the given logger.
 */
namespace NorraTia
{
    public delegate void QuickRunProc(ILogger log);


}
