using System.Runtime.Serialization;

namespace SupportConsole.Core
{
    /// <summary>
    /// 판 쪽지 - 판에 올린 파일의 판, 크기, SHA256 지문과 그 넷에 찍은 도장(Base64).
    /// </summary>
    [DataContract]
    public class 판쪽지
    {
        [DataMember(Name = "version")] public string 판 { get; set; }
        [DataMember(Name = "size")] public long 크기 { get; set; }
        [DataMember(Name = "sha256")] public string 지문 { get; set; }
        [DataMember(Name = "signature")] public string 도장 { get; set; }
    }
}
