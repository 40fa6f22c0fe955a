// Stand-in for FR.Entities.DTOs.FileReputationInfoDTO, the reputation service's answer for one
// file: its status, its classification, the confidence of it and the risk.
namespace FR.Entities.DTOs
{
    public class FileReputationInfoDTO
    {
        public ReputationProvider.Entities.TC.Enum.ResponseCode ResponseCode { get; set; }
        public FR.Entities.Core.FileClassification Classification { get; set; }
        public int Confidence { get; set; }
        public double Risk { get; set; }
    }
}
