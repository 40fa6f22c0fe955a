// Stand-in for FR.Entities.DTOs.FileReputationInfoDTO, the reputation service's answer for one
// file: its classification, the confidence of it and the risk.
namespace FR.Entities.DTOs
{
    public class FileReputationInfoDTO
    {
        public FR.Entities.Core.FileClassification Classification { get; set; }
        public int Confidence { get; set; }
        public double Risk { get; set; }
    }
}
