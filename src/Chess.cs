/*
 * Runs a WCF duplex service for two kinds of client: players who join by name and are told when
 * others enter or leave, and room-list clients who are sent the current room list whenever rooms
 * are created, refreshed or deleted. Players are kept as Members and room-list clients as
 * GameRooms, in static lists shared by every service instance and guarded by syncObj. A broadcast
 * walks one list and starts each entry's delegate asynchronously. That delegate calls back into
 * the instance that registered the entry, which then calls that client's channel. EndAsync and
 * _EndAsync finish those calls and drop entries whose EndInvoke throws.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace MultiServer_Chess
{
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IChessCallback))]
    interface IChess
    {
        //클라이언트가 서버에 연결할 때.
        [OperationContract]
        bool Join(string name);
        //클라이언트가 서버에서 연결이 끊길 때.
        [OperationContract(IsOneWay = true, IsTerminating = true)]
        void Leave(string name);
    }

    /// <summary>
    /// Calls the server makes back into a joined player. UserEnter is request-reply, so the pool
    /// thread running it waits for the client's string answer, which UserHandler discards.
    /// </summary>
    public interface IChessCallback
    {
        //서버는 참여한 클라이언트에게 진입,
        [OperationContract]
        string UserEnter(string name);

        //퇴장했음을 통보.
        [OperationContract(IsOneWay = true)]
        void UserLeave(string name);
    }

    /// <summary>
    /// The only names Join accepts are the 25 strings Player01 through Player25, matched exactly
    /// and case-sensitively.
    /// </summary>
    class UserList
    {
        public List<string> userlist = new List<string>();
        public UserList()
        {
            userlist.Add("Player01");
            userlist.Add("Player02");
            userlist.Add("Player03");
            userlist.Add("Player04");
            userlist.Add("Player05");
            userlist.Add("Player06");
            userlist.Add("Player07");
            userlist.Add("Player08");
            userlist.Add("Player09");
            userlist.Add("Player10");
            userlist.Add("Player11");
            userlist.Add("Player12");
            userlist.Add("Player13");
            userlist.Add("Player14");
            userlist.Add("Player15");
            userlist.Add("Player16");
            userlist.Add("Player17");
            userlist.Add("Player18");
            userlist.Add("Player19");
            userlist.Add("Player20");
            userlist.Add("Player21");
            userlist.Add("Player22");
            userlist.Add("Player23");
            userlist.Add("Player24");
            userlist.Add("Player25");
        }
    }

    /// <summary>
    /// Non-static fields belong to one service instance and hold that instance's channels. Every
    /// change to the static lists, and every walk over them, happens under syncObj.
    /// </summary>
    internal class ChessService : Room, IChess, IUserList
    {
        UserList user = new UserList();

        IChessCallback callback = null; // 서버와의 접속을 나타냄.

        /// <summary>
        /// Channel of the room-list client that last called RoomListConnect, MakeGameRoom or
        /// ListUpdate on this instance; _UserHandler sends through it.
        /// </summary>
        IUserCallback listback = null;

        //for문을 도는 동안 다른 스레드가 관여하지 못하게할 것. 정상적 동작보장.
        static object syncObj = new object();

        // 참여한 사용자 목록, 서버는 각 사용자의 통신 객체가 있다고 볼 수 있음. 삼각관계(연결, 교신, 확인(코드)) => 서비스 구현
        static List<Member> List = new List<Member>(); // 클래스의 크기를 모르니, 이리저리 옮겨다니며 iteration을 순회함.

        static List<GameRoom> RoomList = new List<GameRoom>();

        static ArrayList Chatter = new ArrayList();

        // 통신을 위한 대리자 델리게이트 형식
        public delegate void Game(string name, string type);
        /// <summary>
        /// Both delegate types are started with BeginInvoke, so one slow client does not stall the
        /// broadcast loop.
        /// </summary>
        public delegate void UserInfo(string msg, string msgType);

        /// <summary>
        /// On a listed name, stores the caller's channel in this instance, registers a Member bound
        /// to this instance's UserHandler, and announces the entry to every member, including the
        /// new one. Joining twice with the same name adds a second Member. Any other name registers
        /// nothing and returns false.
        /// </summary>
        public bool Join(string name)
        {
            lock(syncObj)
            {
                foreach (var s in user.userlist)
                {
                    if (name == s)
                    {
                        callback = OperationContext.Current.GetCallbackChannel<IChessCallback>();
                        Member member = new Member();
                        member.MyGame = new Game(UserHandler);
                        member.name = name;
                        List.Add(member);
                        // BroadcastMessage takes syncObj again; the lock is reentrant for the same
                        // thread, so this does not block.
                        BroadcastMessage(name, "UserEnter");

                        return true;
                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// Removes every member with this name before broadcasting, so the leaving player is not
        /// told of its own exit.
        /// </summary>
        public void Leave(string name)
        {
            lock (syncObj)
                List.RemoveAll(item => item.name == name);
            BroadcastMessage(name, "UserLeave");
        }

        /// <summary>
        /// Registers the caller as a room-list client under Pname. Nothing prevents the same name
        /// from being registered more than once.
        /// </summary>
        public void RoomListConnect(string name)
        {
            listback = OperationContext.Current.GetCallbackChannel<IUserCallback>();
            GameRoom list = new GameRoom();
            list.MyRoom = new UserInfo(_UserHandler);
            list.Pname = name;
            lock (syncObj)
                RoomList.Add(list);
        }

        /// <summary>
        /// Writes the room to the database first, then reads the whole list into rtd and sends it
        /// to every room-list client as InsertRoom. The type argument goes into Room.Temp. If the
        /// insert throws, the error is printed and rethrown to the caller, and nothing is
        /// broadcast.
        /// </summary>
        public void MakeGameRoom(int idx, int type, string roomtitle, int now, int max, string pname)
        {
            try
            {
                Room room = new Room(idx, type, roomtitle, now, max, pname);
                WbDB.Singleton.AddRoomList(room);

                listback = OperationContext.Current.GetCallbackChannel<IUserCallback>();
                Room[] temp = new Room[Chatter.Count];
                string rtd = string.Empty;
                lock (syncObj)
                {
                    Chatter.CopyTo(temp);
                    WbDB.Singleton.SelectRoomList(ref rtd);
                    BroadcastList(rtd, "InsertRoom");
                }
            }
            catch
            {
                Console.WriteLine("???");
                throw;
            }
        }

        /// <summary>
        /// Same read-and-send as MakeGameRoom without an insert. It reads outside syncObj and
        /// relies on WbDB's own per-method locking.
        /// </summary>
        public void ListUpdate()
        {
            listback = OperationContext.Current.GetCallbackChannel<IUserCallback>();

            string rtd = string.Empty;
            WbDB.Singleton.SelectRoomList(ref rtd);
            BroadcastList(rtd, "UpdateRoom");
        }

        /// <summary>
        /// Each registered entry whose Pname equals name sends that name to all room-list clients,
        /// and each other entry prints a line. With three entries and one match, the name goes out
        /// once and the line prints twice.
        /// </summary>
        public void GetUserName(string name)
        {
            lock (syncObj)
            {
                foreach(var room in RoomList)
                {
                    if(name==room.Pname)
                    {
                        BroadcastList(name, "ReturnUserName");
                    }
                    else
                        Console.WriteLine("유저 네임을 찾을 수 없습니다.");
                }
            }
        }

        /// <summary>
        /// UserHandler runs on other threads. EndAsync's removal also takes syncObj, so it waits
        /// until this loop has finished.
        /// </summary>
        private void BroadcastMessage(string name, string msgType)
        {
            if (List != null)
            {
                lock (syncObj)
                {
                    foreach (var item in List)
                    {
                        item.MyGame.BeginInvoke(name, msgType, new AsyncCallback(EndAsync),null);
                    }
                }
            }
        }

        private void BroadcastList(string msg, string msgType)
        {
            if (RoomList != null)
            {
                lock (syncObj)
                {
                    foreach (var item in RoomList)
                    {
                        item.MyRoom.BeginInvoke(msg, msgType, new AsyncCallback(_EndAsync), null);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes all rooms owned by pname, then sends pname as DeleteRoom. If no row matches,
        /// WbDB.DeleteRoom throws and no broadcast happens.
        /// </summary>
        public void DeleteList(string pname)
        {
            WbDB.Singleton.DeleteRoom(pname);
            BroadcastList(pname, "DeleteRoom");
        }

        private void UserHandler(string name, string msgType)
        {
            try
            {
                switch (msgType)
                {
                    case "UserEnter":
                        callback.UserEnter(name);
                        break;

                    case "UserLeave":
                        callback.UserLeave(name);
                        break;
                }
            }
            catch
            {
                throw; // EndAsync가 콜백이 실패한 사용자를 목록에서 뺌.
            }
        }

        /// <summary>
        /// Unlike UserHandler, this catches and prints client-call errors instead of rethrowing
        /// them. _EndAsync therefore sees those calls complete normally, and the entry stays in
        /// RoomList.
        /// </summary>
        private void _UserHandler(string msg, string msgType)
        {
            try
            {
                switch (msgType)
                {
                    case "InsertRoom":
                        listback.InsertRoom(msg);
                        break;

                    case "DeleteRoom":
                        listback.DeleteRoom(msg);
                        break;
                    case "UpdateRoom":
                        listback.UpdateRoom(msg);
                        break;

                    case "ReturnUserName":
                        listback.ReturnUserName(msg);
                        break;
                }
            }
            catch
            {
                Console.WriteLine("에러 방만드는거");
            }
        }

        //순환하고 있는 객체중 예외가 발생한 객체를 리스트에서 추출해삭제하는 역할. 전부 순회하고 있는 와중에 리스트 안에서 삭제하면 오류발생. 그래서 밖에서 처리
        //콜백해주고 있다가 오류가나면 어떡해야할지를 여기서 처리.
        private void EndAsync(IAsyncResult ar)
        {
            Game sk = null;
            try
            {
                // 1. 비동기 호출한 대상을 알아내고
                System.Runtime.Remoting.Messaging.AsyncResult result = (System.Runtime.Remoting.Messaging.AsyncResult)ar;
                sk = ((Game)result.AsyncDelegate);


                // 2. 실제로 비동기 호출을 종료함.
                sk.EndInvoke(ar);
            }
            catch
            {
                // Delegate equality compares target and method, so this removes every Member whose
                // delegate was created by the same service instance as the failed one.
                lock (syncObj)
                    List.RemoveAll(item => item.MyGame == sk);
            }
        }

        private void _EndAsync(IAsyncResult ar)
        {
            // Room-list counterpart of EndAsync, removing matching GameRoom entries when EndInvoke
            // throws.
            UserInfo sk = null;
            try
            {
                // 1. 비동기 호출한 대상을 알아내고
                System.Runtime.Remoting.Messaging.AsyncResult result = (System.Runtime.Remoting.Messaging.AsyncResult)ar;
                sk = ((UserInfo)result.AsyncDelegate);


                // 2. 실제로 비동기 호출을 종료함.
                sk.EndInvoke(ar);
            }
            catch
            {
                lock (syncObj)
                    RoomList.RemoveAll(item => item.MyRoom == sk);
            }
        }
    }

    class Member
    {
        public ChessService.Game MyGame;

        public string name;
    }
    class GameRoom
    {
        public ChessService.UserInfo MyRoom;
        public string Pname;
    }
}
