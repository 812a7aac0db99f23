/*
 * Response carrying the Guid that identifies a submitted export request.
 */
using System;

namespace Garvovex.Printing.Sense.Service.Model
{
    public class ExportObjectResponse
    {
        public Guid RequestId { get; set; }
    }
}
