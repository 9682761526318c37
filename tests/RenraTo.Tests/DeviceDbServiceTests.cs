using RenraTo.Models;
using RenraTo.Services;
using Xunit;

namespace RenraTo.Tests
{
    public class DeviceDbServiceTests
    {
        [Fact]
        public void InsertRegistration_AccountIsFoundAgainByEmailAndUserName()
        {
            var name = "user" + Guid.NewGuid().ToString("N")[..8];
            DeviceDbService.InsertRegistration(new RegistrationRow
            {
                Username = name,
                Email = name + "@example.test",
                Password = "hash",
                Security = "Layer1",
                Remarks = "machine-1"
            });

            var byEmail = DeviceDbService.FindUserByLogin(name + "@example.test");
            var byName = DeviceDbService.FindUserByLogin(name);

            Assert.NotNull(byEmail);
            Assert.Equal(name, byEmail!.Username);
            Assert.Equal("hash", byEmail.Password);
            Assert.Equal("machine-1", byEmail.Remarks);
            Assert.Equal(byEmail.Id, byName!.Id);
        }
    }
}
