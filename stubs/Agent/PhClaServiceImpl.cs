// The agent stand-in's PhClaService: its clipboard is the text given with --clipboard (and the file
// given with --clipboard-file).
using Phd;

namespace PhdAgent
{
    public class PhClaServiceImpl : PhClaService.PhClaServiceBase
    {
        public static Task AnnounceClipboard() => Task.CompletedTask;
    }
}
