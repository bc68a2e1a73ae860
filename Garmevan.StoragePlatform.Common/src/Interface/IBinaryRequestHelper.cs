/*
 * Processes a binary request stream, given a protocol version byte and the call context.
 */
using System.IO;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface IBinaryRequestHelper
  {
    void Process(byte protocolVersion, CallContext callContext, Stream dataStream);
  }
}
