/*
 * Loads and saves one license record, where save's nullable parameter also permits null.
 */
namespace DeskPet;

/// <summary>本地授权存储抽象</summary>
public interface ILicenseStorage
{
    LicenseRecord? load();
    void save(LicenseRecord? r);
}
