/*
 * Has the shape of the registration server's answer, which carries the new private key.
 */
namespace FenmeZo.BusinessLogic
{
    public class RegistrationResultDto
    {
        public string PrivateKey { get; set; }
    }
}
