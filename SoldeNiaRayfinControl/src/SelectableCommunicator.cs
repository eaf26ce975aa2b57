using System.Collections.Generic;
using SoldeNiaTools.Communicators.Interfaces;

namespace SoldeNiaRayfinControl.Models
{
    /// <summary>How the link in use was chosen.</summary>
    public enum SelectionState { None, ByUser, ByConnection }

    /// <summary>The links to the camera, and the one in use.</summary>
    public sealed class SelectableCommunicator
    {
        public SelectableCommunicator(params ICommunicator[] communicators) => Communicators = communicators;

        public IReadOnlyList<ICommunicator> Communicators { get; }

        public ICommunicator Selected { get; set; }
    }
}
