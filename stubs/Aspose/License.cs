// Stand-in for the Aspose.Pdf, Aspose.Slides and Aspose.Imaging licence checks: a licence server that always refuses.
using System;
using System.IO;

namespace Aspose.Pdf
{
    public class License
    {
        public void SetLicense(Stream stream) => throw new InvalidOperationException("The Aspose.Pdf licence is not valid.");
    }
}

namespace Aspose.Slides
{
    public class License
    {
        public void SetLicense(Stream stream) => throw new InvalidOperationException("The Aspose.Slides licence is not valid.");
    }
}

namespace Aspose.Imaging
{
    public class License
    {
        public void SetLicense(string fileName) => throw new InvalidOperationException("The Aspose.Imaging licence is not valid.");
    }
}
