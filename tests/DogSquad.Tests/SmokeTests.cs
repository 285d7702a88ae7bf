using System;
using Xunit;

namespace DogSquad.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Runs()
        {
            Assert.Contains("scripts", System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts"));
            Console.WriteLine("BASE " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
