/*
 * Holds fixed key material as string constants and defines the states an update check can report.
 * Nothing here parses or validates the strings; any parsing happens wherever they are read.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace Rocks.ArrayFamilyByPath
{
    internal static class ZentanorPortableFoundation
    {
        /// <summary>
        /// Base64 text that must stay paired with Exponent; changing only one of them describes a
        /// different key.
        /// </summary>
        internal const string Modulus = "tgcm9LBZ0UIKkKOqyZa2/KD+M2iNq1hJLi39sgBnsiIPIPGD+nIVkC+A8u5kueoSXVGLXaGWucaQR2HlTO49yWZx9vDzrDO0+iFsiE5lzBMLjQE92GCLDDCvXZo0vs7Lt8I+ZdGw6y4HPrXqErrod9jJpkx54+c/kLGm9CQ7qLHuxU6BxZa+b1PmNRl7XWyRlh/simIwdGNrepv4ZFA9+21vI2ENvgZ6qe9KhqMIL8oss9VZNaq6jWrRzAJVBPWFMxrrM54AQKLaeapi0WW4naHSW79ZkDRD+6mkqeLA7MEQbDmlTjF+e3yzdFyADLyYfYmbNO3ZniefN+M+124xe7lsHbp+sdzxpaDEhv4oSkGOgcfUxf3fJyycuekHd3dCWij6BzF+qKshFdqaaCMp6wodW3MGXDAD9YKdramONkPNOmWwfE1NJJLjkYJboGLwbShCCbJVaIim0U7NK/K7MxDa6VPtlLQof5a5fgcdnQg2FpsAZRcV+okoQ0a/2oIh";
        internal const string Exponent = "AQAB";
        internal const string KeyId = "zalnetra-module-signing-portable-20261017";
        internal const string Thumbprint = "EB9D1009678709E6A1040C637A6C85B43A7BCE21";
    }

    /// <summary>
    /// Each member has an explicit number, so reordering members keeps their integer values
    /// unchanged.
    /// </summary>
    internal enum ZalnetraUpdateStatus
    {
        Idle = 0,
        Checking = 1,
        Current = 2,
        AheadOfPublished = 3,
        Available = 4,
        Error = 5
    }
}
