namespace Lorvinex.Ebdys.Client.Notifier.Worker.Interfaces
{
    public interface IWorker
    {
        void Init(string serviceUrl, string domainOrForms);
    }
}
