/*
 * Declares a message holding a target application, a target operation and a list of strings as its
 * payload.
 */
using System.Collections.Generic;

namespace Microsystems.Service.Coordinator
{
    public class CoordinatorService
    {
        // Applications and operations are known by their numbers only.
        public enum Application { }

        public enum Operation { }

        public class CoordinatorData
        {
            public Application TargetApplication { get; set; }
            public Operation TargetOperation { get; set; }
            /// <summary>
            /// No initializer, so this stays null until a caller sets it.
            /// </summary>
            public List<string> Data { get; set; }
        }
    }
}
