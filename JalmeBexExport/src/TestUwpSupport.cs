/*
 * Checks at construction whether UniversalApiContract version 4 is present; Supported returns that
 * stored result thereafter.
 */
using System;

namespace Jalmebex
{
    public class TestUwpSupport
    {
        private Boolean _supported;
        public Boolean Supported { get => _supported; }

        public TestUwpSupport()
        {
            _supported = Windows.Foundation.Metadata.ApiInformation.IsApiContractPresent("Windows.Foundation.UniversalApiContract", 4);
        }
    }
}
