/*
 * Holds a license owner's name with an optional email and company.
 */
namespace WelraVex.Licensing
{
  internal record LicenseHolder(string Name, string Email = null, string Company = null);
}
