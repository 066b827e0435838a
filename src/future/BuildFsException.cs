/*
 * Exception type that carries only a message string to its base Exception.
 */
using System;
namespace CommonTask.future {
    public class BuildFsException : Exception {
        public BuildFsException(string msg) : base(msg) {
        }
    }
}
