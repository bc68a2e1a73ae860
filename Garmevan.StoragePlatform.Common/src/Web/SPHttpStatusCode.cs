using System.Net;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// The status code of a response; it is set from a number or from <see cref="HttpStatusCode"/>
    /// and reads as a number.
    /// </summary>
    public readonly struct SPHttpStatusCode
    {
        private readonly int value;

        private SPHttpStatusCode(int value)
        {
            this.value = value;
        }

        public static implicit operator SPHttpStatusCode(int value) => new SPHttpStatusCode(value);

        public static implicit operator SPHttpStatusCode(HttpStatusCode value) => new SPHttpStatusCode((int)value);

        public static implicit operator int(SPHttpStatusCode code) => code.value;

        public override string ToString() => value.ToString();
    }
}
