// Stand-in for the maker's DEVICECONTROL interface module, which can't be had:
// only the brokers interface that Dmmiprinterstatus.IInterfaceBrokers extends.
namespace Ixvera.IFace.Devicecontrol
{
    public interface IInterfaceBrokers
    {
    }
}
