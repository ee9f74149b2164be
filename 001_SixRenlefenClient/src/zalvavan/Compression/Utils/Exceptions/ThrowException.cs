/*
 * Static helpers throw argument, out-of-range and license exceptions, and a filter reports whether
 * an exception belongs to a fixed set of public exception types.
 */
namespace zalvavan.Compression.Utils.Exceptions
{
    internal class ThrowException
    {
        /// <summary>
        /// The private constructor stops instantiation, since the class holds only static members.
        /// </summary>
        private ThrowException() { }

        /// <summary>
        /// Every helper throws unconditionally, so none of them ever returns normally.
        /// </summary>
        public static void ThrowArgumentException(string message, string paramName, System.Exception innerExcept)
        {
            throw new System.ArgumentException(message, paramName, innerExcept);
        }

        public static void ThrowArgumentOutOfRangeException(string paramName, object value, string message)
        {
            throw new System.ArgumentOutOfRangeException(paramName, value, message);
        }

        public static void ThrowLicenseException(System.Type type, object instance, string message)
        {
            throw new System.ComponentModel.LicenseException(type, instance, message);
        }
    }

    internal class ExceptionFilter
    {
        public static bool IsPublicException(System.Exception exception)
        {
            // The is tests also match subclasses, so ArgumentNullException and
            // ArgumentOutOfRangeException count as public through ArgumentException.
            return (exception is System.ComponentModel.LicenseException) ||
                   (exception is System.OutOfMemoryException) ||
                   (exception is System.Security.SecurityException) ||
                   (exception is System.UnauthorizedAccessException) ||
                   (exception is System.ArgumentException) ||
                   (exception is System.Reflection.TargetInvocationException);
        }
    }
}
