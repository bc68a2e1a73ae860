/*
 * Wraps a single unsigned 64-bit identifier in a value type whose text form is just the number in
 * decimal.
 */
namespace Renvinex.Utilities.FileSystem
{
    public struct FileId
    {
        #region Constructors and Destructors

        public FileId(ulong id)
        {
            this.Id = id;
        }

        #endregion

        #region Public Properties

        public ulong Id;
        #endregion

        public override string ToString()
        {
            return this.Id.ToString();
        }
    }
}
