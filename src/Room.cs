/*
 * Room data sent over WCF: the DataMember attributes make these six properties the serialized
 * fields. Temp carries the value that AddRoomList writes as RoomType.
 */
using System.Runtime.Serialization;

namespace MultiServer_Chess
{
    [DataContract]
    public class Room
    {
        [DataMember]
        public int Idx { get; set; }
        [DataMember]
        public int Temp { get; set; }
        [DataMember]
        public string RoomName { get; set; }
        [DataMember]
        public int Now { get; set; }
        [DataMember]
        public int Max { get; set; }
        [DataMember]
        public string Pname { get; set; }

        public Room() { }
        public Room(int idx, int temp, string roomName, int now, int max, string pname)
        {
            Idx = idx;
            Temp = temp;
            RoomName = roomName;
            Now = now;
            Max = max;
            Pname = pname;
        }

        public override string ToString()
        {
            return $"{Idx}번방 | {Temp} | {RoomName} | 인원: {Now}/{Max}방장 ->{Pname}";
        }
    }
}
