// Stand-in for System.IdentityModel.BadRequestException of the .NET Framework (no registry serves it for .NET):
// the members that AccountServerProtocol uses, an exception whose message says why a request is bad.
namespace System.IdentityModel
{
    /// <summary>A request is malformed or invalid; the message says why.</summary>
    public class BadRequestException : Exception
    {
        public BadRequestException(string message)
            : base(message)
        {
        }
    }
}
