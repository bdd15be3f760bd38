// Stand-in for the worker component that the EBYS server hands out: its notification service
// and sign-in are not rebuilt; Init only writes its two arguments on one line to standard output.
using System;
using System.ComponentModel.Composition;
using Lorvinex.Ebdys.Client.Notifier.Worker.Interfaces;

namespace Lorvinex.Ebdys.Client.Notifier.Worker
{
    [Export(typeof(IWorker))]
    public class NotifierWorker : IWorker
    {
        public void Init(string serviceUrl, string domainOrForms)
        {
            Console.WriteLine(serviceUrl + " " + domainOrForms);
        }
    }
}
