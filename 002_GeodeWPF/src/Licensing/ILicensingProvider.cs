/*
 * Fetches licensing information asynchronously as a LicensingInfo task.
 */
using System.Threading.Tasks;

namespace GeodeWPF.Licensing
{
    public interface ILicensingProvider
    {
        Task<LicensingInfo> GetLicensingInfoAsync();
    }
}
