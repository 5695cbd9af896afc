/*
 * Exception type carrying only a message, passed to Exception.
 */
using System;

namespace AcadRibbon
{
    internal sealed class PathValidationException : Exception
    {
        public PathValidationException(string message) : base(message) { }
    }
}
