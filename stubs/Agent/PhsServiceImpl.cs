// The agent stand-in's PhsService: screen capture stands in for a device by serving the bytes of
// the file given with --screen.
using Phd;

namespace PhdAgent
{
    public class PhsServiceImpl : PhsService.PhsServiceBase
    {
    }
}
