/*
 * Exposes four fixed string constants to the rest of the assembly. Nothing here computes or checks
 * them, so every reader sees exactly these literal values.
 */
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Rocks.ArrayFamilyByPath
{
    internal static class ZentanorPortableFoundation
    {
        /// <summary>
        /// These are const, so their values are copied into each use at compile time. Changing one
        /// takes effect only after every assembly that reads it is rebuilt.
        /// </summary>
        internal const string Modulus = "tgcm9LBZ0UIKkKOqyZa2/KD+M2iNq1hJLi39sgBnsiIPIPGD+nIVkC+A8u5kueoSXVGLXaGWucaQR2HlTO49yWZx9vDzrDO0+iFsiE5lzBMLjQE92GCLDDCvXZo0vs7Lt8I+ZdGw6y4HPrXqErrod9jJpkx54+c/kLGm9CQ7qLHuxU6BxZa+b1PmNRl7XWyRlh/simIwdGNrepv4ZFA9+21vI2ENvgZ6qe9KhqMIL8oss9VZNaq6jWrRzAJVBPWFMxrrM54AQKLaeapi0WW4naHSW79ZkDRD+6mkqeLA7MEQbDmlTjF+e3yzdFyADLyYfYmbNO3ZniefN+M+124xe7lsHbp+sdzxpaDEhv4oSkGOgcfUxf3fJyycuekHd3dCWij6BzF+qKshFdqaaCMp6wodW3MGXDAD9YKdramONkPNOmWwfE1NJJLjkYJboGLwbShCCbJVaIim0U7NK/K7MxDa6VPtlLQof5a5fgcdnQg2FpsAZRcV+okoQ0a/2oIh";
        internal const string Exponent = "AQAB";
        internal const string KeyId = "zalnetra-module-signing-portable-20261017";
        /// <summary>
        /// Stored as upper-case hexadecimal, so an ordinal comparison with a lower-case string of
        /// the same digits would not match.
        /// </summary>
        internal const string Thumbprint = "EB9D1009678709E6A1040C637A6C85B43A7BCE21";
    }
}
