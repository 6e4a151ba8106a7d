/*
 * Declares the room-list contract served by ChessService and the callbacks it pushes back. Clients
 * register, change or refresh rooms, and receive updated lists through IUserCallback.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;


namespace MultiServer_Chess
{
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IUserCallback))]
    interface IUserList
    {
        [OperationContract]
        void MakeGameRoom(int idx,int type, string roomtitle, int now, int max, string pname);

        [OperationContract]
        void ListUpdate();

        [OperationContract(IsOneWay = true, IsInitiating = true, IsTerminating = false)]
        void DeleteList(string msg);

        [OperationContract(IsInitiating = true)]
        void RoomListConnect(string name);

        /// <summary>
        /// Because IsInitiating is false, this cannot be the first call of a session.
        /// </summary>
        [OperationContract(IsOneWay =false, IsInitiating = false)]
        void GetUserName(string name);
    }

    public interface IUserCallback
    {
        [OperationContract]
        void InsertRoom(string msg);

        [OperationContract(IsOneWay = true)]
        void DeleteRoom(string name);

        [OperationContract]
        void UpdateRoom(string msg);

        [OperationContract(IsOneWay = false)]
        void ReturnUserName(string name);
    }
}
