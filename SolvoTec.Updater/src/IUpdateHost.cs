/*
 * Abstracts the managed service that updates pause, stop, check, restart and release.
 */
using System.Threading.Tasks;
namespace SolvoTec.Updater;
public interface IUpdateHost{Task<bool> IsRunning();Task Quiesce(string nonce);Task Stop();Task Preflight();Task Start();Task Health(string nonce);Task ReleaseMaintenance(string nonce);}
