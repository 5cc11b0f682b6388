/*
 * A command feature that is run directly or as a Task with a timeout; IsDone reports whether it
 * has completed.
 */
using System;
using System.Threading.Tasks;
using VmbNET.Internal;

namespace VmbNET
{
    public interface ICommandFeature : IFeature
    {
        public Task Run(TimeSpan timeout);
        public void Run();
        public bool IsDone { get; }
    }
}
