// Stand-in for the Perseus dispatcher interfaces: the services the host can start.
namespace Rendario.Applications.Perseus.DispatcherInterfaces
{
    public enum RendarioService
    {
        PyramidService
    }
}
