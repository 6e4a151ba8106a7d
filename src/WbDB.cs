/*
 * Wraps one shared SQL Server connection behind a single static instance and offers inserts and
 * queries for personal records, tournament records and the room list. Open must run first, because
 * every query method throws while the connection is closed. Each query method is Synchronized,
 * which locks on the instance, so calls from different sessions use the connection one at a time.
 * Reads hand back results by appending to a list or string supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Data;
using System.Data.SqlClient;

namespace MultiServer_Chess
{
    class WbDB
    {
        public static WbDB Singleton { get; private set; }
        /// <summary>
        /// Creates the one instance before Singleton is first used.
        /// </summary>
        static WbDB()
        {
            Singleton = new WbDB();
        }

        // 여러 세션이 같이 쓰는 연결: 이 연결을 쓰는 메서드는 Synchronized로 한 번에 하나씩 돎.
        private SqlConnection conn = new SqlConnection();

        private WbDB() { }
        /// <summary>
        /// Throws if the connection is already open; otherwise loads the sample connection string
        /// and opens it. The same SqlConnection object is reused after Close.
        /// </summary>
        public void Open()
        {
            if (conn != null && conn.State == ConnectionState.Open)
                throw new Exception("이미 연결된 상태입니다.");

            conn.ConnectionString = ConfigurationManager.ConnectionStrings["sample"].ConnectionString;
            conn.Open();
            
        }

        /// <summary>
        /// Skips closing when the connection is not open, so a second call only prints the message.
        /// </summary>
        public void Close()
        {
            if (conn.State == ConnectionState.Open)
                conn.Close();
            Console.WriteLine("데이터베이스 연결 해제");
        }

        /// <summary>
        /// Inserts one record dated by the server's getdate(); Personal.Idx and Date are not used.
        /// Any result other than exactly one affected row throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddPersonal(Personal personal)
        {
            if (conn.State == ConnectionState.Closed)
                throw new Exception("DB 미연결 상태");

            string cmdText = "insert into Personal values (getdate(), @NickName, @Other, @Winner)";
            SqlCommand cmd = new SqlCommand(cmdText, conn);

            SqlParameter prmNickName = new SqlParameter("@NickName", personal.NickName);
            cmd.Parameters.Add(prmNickName);

            SqlParameter prmOther = new SqlParameter("@Other", personal.Other);
            cmd.Parameters.Add(prmOther);

            SqlParameter prmWinner = new SqlParameter("@Winner", personal.Winner);
            cmd.Parameters.Add(prmWinner);

            if (cmd.ExecuteNonQuery() != 1)
            {
                throw new Exception("추가 실패");
            }
        }

        /// <summary>
        /// Appends five strings per matching row, in the order Idx, Date, NickName, Other, Winner,
        /// without clearing temp. Two matches add ten entries, so callers read the list in groups
        /// of five.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SelectPersonalRecord(string nickname, List<string> temp)
        {
            if (conn.State == ConnectionState.Closed)
                throw new Exception("DB 미연결 상태");

            string cmdText = $"select * from Personal where NickName = @NickName";
            SqlCommand cmd = new SqlCommand(cmdText, conn);

            SqlParameter prmNickName = new SqlParameter("@NickName", nickname);
            cmd.Parameters.Add(prmNickName);
            
            SqlDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                temp.Add(reader["Idx"].ToString());
                temp.Add(reader["Date"].ToString());
                temp.Add(reader["NickName"].ToString());
                temp.Add(reader["Other"].ToString());
                temp.Add(reader["Winner"].ToString());
            }
            // Closing the reader frees the shared connection for the next command.
            reader.Close();
        }

        /// <summary>
        /// Same pattern as AddPersonal; users A and B are stored as "A,B".
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddTournament(Tournament tournament)
        {
            if (conn.State == ConnectionState.Closed)
                throw new Exception("DB 미연결 상태");

            string cmdText = "insert into tournament values (getdate(), @NickName, @Users, @Winner)";
            SqlCommand cmd = new SqlCommand(cmdText, conn);

            SqlParameter prmNickName = new SqlParameter("@NickName", tournament.NickName);
            cmd.Parameters.Add(prmNickName);

            SqlParameter prmUsers = new SqlParameter("@Users", string.Join(",", tournament.Users));
            cmd.Parameters.Add(prmUsers);

            SqlParameter prmWinner = new SqlParameter("@Winner", tournament.Winner);
            cmd.Parameters.Add(prmWinner);

            if (cmd.ExecuteNonQuery() != 1)
            {
                throw new Exception("추가 실패");
            }
        }

        /// <summary>
        /// Same five-per-row layout as SelectPersonalRecord, with the comma-joined Users string in
        /// the fourth slot.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SelectTournamentRecord(string nickname, List<string> temp)
        {
            if (conn.State == ConnectionState.Closed)
                throw new Exception("DB 미연결 상태");

            string cmdText = $"select * from tournament where NickName = @NickName";
            SqlCommand cmd = new SqlCommand(cmdText, conn);

            SqlParameter prmNickName = new SqlParameter("@NickName", nickname);
            cmd.Parameters.Add(prmNickName);

            SqlDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                temp.Add(reader["Idx"].ToString());
                temp.Add(reader["Date"].ToString());
                temp.Add(reader["NickName"].ToString());
                temp.Add(reader["Users"].ToString());
                temp.Add(reader["Winner"].ToString());
            }
            reader.Close();
        }

        /// <summary>
        /// Inserts a room without Idx. The three numeric parameters are typed as Int, and exactly
        /// one affected row is required.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddRoomList(Room room)
        {
            if (conn.State == ConnectionState.Closed)
                throw new Exception("DB 미연결 상태");

            string cmdText = "insert into RoomList values (@RoomType, @RoomName, @Now, @Max, @Pname)";
            //@RoomType : n플레이어
            SqlCommand cmd = new SqlCommand(cmdText, conn);

            SqlParameter prmRoomType = new SqlParameter("@RoomType", room.Temp);
            prmRoomType.SqlDbType = SqlDbType.Int;
            cmd.Parameters.Add(prmRoomType);

            SqlParameter prmRoomName = new SqlParameter("@RoomName", room.RoomName);
            cmd.Parameters.Add(prmRoomName);

            SqlParameter prmNow = new SqlParameter("@Now", room.Now);
            prmNow.SqlDbType = SqlDbType.Int;
            cmd.Parameters.Add(prmNow);

            SqlParameter prmMax = new SqlParameter("@Max", room.Max);
            prmMax.SqlDbType = SqlDbType.Int;
            cmd.Parameters.Add(prmMax);

            SqlParameter prmPname = new SqlParameter("@Pname", room.Pname);
            cmd.Parameters.Add(prmPname);

            if (cmd.ExecuteNonQuery() != 1)
            {
                throw new Exception("추가 실패");
            }
        }

        /// <summary>
        /// Appends each room as Idx#RoomType#RoomName#Now#Max followed by $, leaving out Pname.
        /// Room 3 of type 2 named a, with 1 of 2 players, gives "3#2#a#1#2$". An empty table leaves
        /// temp unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SelectRoomList(ref string temp)
        {
            if (conn.State == ConnectionState.Closed)
                throw new Exception("DB 미연결 상태");

            string cmdText = $"select * from RoomList";
            SqlCommand cmd = new SqlCommand(cmdText, conn);

            SqlDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {         
                temp = temp + reader["Idx"].ToString() + "#" + reader["RoomType"].ToString() + "#"
                    + reader["RoomName"].ToString() + "#" + reader["Now"].ToString() + "#"
                    + reader["Max"].ToString() + "$";          
            }
            reader.Close();
        }

        /// <summary>
        /// Deletes every room with a matching Pname. Zero deleted rows throws, while several
        /// deleted rows pass.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void DeleteRoom(string name)
        {
            if (conn.State == ConnectionState.Closed)
                throw new Exception("DB 미연결 상태");

            string cmdText = $"delete from RoomList where Pname = @Pname ";
            SqlCommand cmd = new SqlCommand(cmdText, conn);

            SqlParameter prmPname = new SqlParameter("@Pname", name);
            cmd.Parameters.Add(prmPname);

            if (cmd.ExecuteNonQuery() < 1)
            {
                throw new Exception("추가 실패");
            }
        }
    }
}
