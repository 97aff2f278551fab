/*
 * JSON reply shapes: ResponseModel holds the Succes flag, error text and a payload, and
 * PrintJobResponseModel types that payload as a job ID plus state.
 */
namespace QuaraNo.Services.Cups.PrintService.Common
{
    public class ResponseModel
    {
        public object Data { get; set; }
        public string Redirect { get; set; }
        public bool Succes { get; set; }
        public string Error {get;set;}
    }

    public class PrintJob
    {
        public string JobId { get; set; }
        public string State{get;set;}
    }

    public class PrintJobResponseModel : ResponseModel
    {
        public PrintJob Data { get; set; }
    }
}
