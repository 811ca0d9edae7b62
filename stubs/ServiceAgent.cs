// Stand-in for the phone platform's background-agent base class: the framework that calls
// the three entry points is not here.
namespace Microsoft.Phone.DeviceManufacturers
{
    public abstract class ServiceAgent
    {
        protected abstract void OnBoot();

        protected abstract void OnRestartAfterUnexpectedTermination();

        protected abstract void OnRestartAfterUpdate();
    }
}
