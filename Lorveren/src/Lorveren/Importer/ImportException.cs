/*
 * An exception that carries an ImportErrorCode, which callers compare to choose how to handle it.
 */
using System;

namespace Lorveren.Importer
{
    public class ImportException : Exception
    {
        public ImportException(ImportErrorCode code)
        {
            this.ErrorCode = code;
        }

        public ImportErrorCode ErrorCode { get; private set; }
    }
}
