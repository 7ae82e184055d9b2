using TalleRel;
using Xunit;

namespace Tests
{
    public class TalleRelTests
    {
        [Fact]
        public void Zahlung_ohne_Verbinden_meldet_nicht_verbunden()
        {
            Assert.Equal("FEHLER Terminal nicht verbunden!", new TALLEREL().Zahlung(12.34m));
        }
    }
}
