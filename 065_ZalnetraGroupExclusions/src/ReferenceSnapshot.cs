/*
 * Holds a captured member list, rotation and source, plus an exception with a fixed
 * rollback-failure message.
 */
using System;
using System.Collections.Generic;

namespace Zalnetra.GroupExclusions
{
    internal sealed class ReferenceSnapshot
    {
        /// <summary>
        /// The fields have no initializers, so Members stays null until it is assigned.
        /// </summary>
        public List<Member> Members;
        public double Rotation;
        public string Source;
    }

    internal sealed class ReferenceRollbackException : Exception
    {
        internal ReferenceRollbackException()
            : base("Reference rollback was not confirmed. Analysis stopped.") { }
    }
}
