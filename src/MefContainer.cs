/*
 * Holds the IWorker export that MEF composition injects through the Import attribute.
 */
using System.ComponentModel.Composition;
using Lorvinex.Ebdys.Client.Notifier.Worker.Interfaces;

namespace Lorvinex.Ebdys.Client.Notifier
{
    public class MefContainer
    {
        [Import(typeof(IWorker))]
        public IWorker Worker { get; set; }
    }
}
