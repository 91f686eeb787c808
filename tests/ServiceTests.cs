/*
 * Exercises the Windows service end to end with xUnit. The static constructor points WinDir at a
 * temporary folder holding mms.cfg and MASTERRD_CARD at a card dump file, then runs OnStart once
 * for all tests. Each test writes the dump with PutCard, connects to port 1234 and compares the
 * replies to carriage-return-terminated commands. All tests share one service and one dump file,
 * and card commands need C then S first.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Xunit;

namespace Accespack_Reader.Tests
{
    // Starts the service through its own OnStart, as the service host does, with the reader
    // stand-in reading the dump at Card, and talks to it on 127.0.0.1:1234 as the browser app does.
    public class ServiceTests
    {
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "accespack-" + Guid.NewGuid().ToString("N"));
        private static readonly string Card = Path.Combine(Folder, "card.mfd");
        private static readonly string Mms = Path.Combine(Folder, "system32", "macromed", "flash", "mms.cfg");

        static ServiceTests()
        {
            // Set up before OnStart, which Start_rewrites_the_flash_settings expects to turn
            // DisableSockets=0 into DisableSockets=1 under WinDir.
            Directory.CreateDirectory(Path.GetDirectoryName(Mms));
            File.WriteAllText(Mms, "DisableSockets=0\n");
            Environment.SetEnvironmentVariable("WinDir", Folder);
            Environment.SetEnvironmentVariable("MASTERRD_CARD", Card);
            typeof(Accesspack_reader).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new Accesspack_reader(), new object[] { new string[0] });
        }

        // A MIFARE dump with UID uid 00 00 00, every key A FF x6, and text at the given blocks.
        private static void PutCard(byte uid, byte sak, int size, params object[] blockAndText)
        {
            // In block 0 the UID is uid followed by three zero bytes. Byte 4 equals uid ^ 0 ^ 0 ^
            // 0, the XOR check of the UID, byte 5 is the SAK and byte 6 is 4.
            byte[] card = new byte[size];
            card[0] = card[4] = uid;
            card[5] = sak;
            card[6] = 4;
            // For a 1024-byte dump this visits blocks 3, 7, ..., 63, the last block of each
            // sector, and sets their first six bytes, key A, to FF.
            for (int block = 3; block < size / 16; block += block < 128 ? 4 : 16)
            {
                for (int i = 0; i < 6; i++)
                {
                    card[block * 16 + i] = 0xFF;
                }
            }
            // Arguments come in pairs of block number and text, written as ASCII from byte block *
            // 16. So 4, "BADGE7" fills block 4, where object 0 lies in map 0.
            for (int i = 0; i < blockAndText.Length; i += 2)
            {
                Encoding.ASCII.GetBytes((string)blockAndText[i + 1]).CopyTo(card, (int)blockAndText[i] * 16);
            }
            File.WriteAllBytes(Card, card);
        }

        private static NetworkStream Connect()
        {
            Thread.Sleep(100);
            TcpClient client = new TcpClient("127.0.0.1", 1234);
            client.ReceiveTimeout = 5000;
            return client.GetStream();
        }

        // A connection to the reader with the card in the field selected, as the browser app opens it.
        private static NetworkStream ConnectCard()
        {
            NetworkStream ns = Connect();
            // Replies are ignored here; the two commands open the reader and select the card whose
            // UID and SAK come from the dump.
            Ask(ns, "C\r");
            Ask(ns, "S\r");
            return ns;
        }

        private static string Ask(NetworkStream ns, string command)
        {
            byte[] b = Encoding.ASCII.GetBytes(command);
            ns.Write(b, 0, b.Length);
            b = new byte[2000];
            // A single Read of up to 2000 bytes; an empty string means the service closed the
            // connection.
            return Encoding.ASCII.GetString(b, 0, ns.Read(b, 0, b.Length));
        }

        [Fact]
        public void Install_registers_the_service_automatic_as_LocalSystem()
        {
            InstallerCollection installers = new ProjectInstaller().Installers;
            ServiceInstaller service = installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new Accesspack_reader().ServiceName, service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
        }

        [Fact]
        public void Start_rewrites_the_flash_settings()
        {
            Assert.Contains("DisableSockets=1", File.ReadAllText(Mms));
        }

        [Fact]
        public void Policy_request_answers_the_policy_and_closes()
        {
            NetworkStream ns = Connect();
            Assert.Contains("<allow-access-from domain=\"*\" to-ports=\"1234\"/>", Ask(ns, "<policy-file-request/>"));
            // After the policy reply the server closes, so the next Read returns 0.
            Assert.Equal(0, ns.Read(new byte[10], 0, 10));
        }

        [Fact]
        public void Version_is_4_2()
        {
            Assert.Equal("4.2\r\n", Ask(Connect(), "V\r"));
        }

        [Fact]
        public void Connect_opens_the_reader()
        {
            Assert.Equal("OK", Ask(Connect(), "C\r"));
        }

        [Fact]
        public void Map_mode_set_by_M_takes_effect_on_connect()
        {
            NetworkStream ns = Connect();
            // M only sets the mode; m reports it after C has applied it.
            Assert.Equal("OK", Ask(ns, "M1\r"));
            Ask(ns, "C\r");
            Assert.Equal("1\r\n", Ask(ns, "m\r"));
            Assert.Equal("OK", Ask(ns, "M0\r"));
            Ask(ns, "C\r");
            Assert.Equal("0\r\n", Ask(ns, "m\r"));
        }

        [Theory]
        [InlineData(0x08, 1024, "", "0")]
        [InlineData(0x28, 1024, "", "1")]
        [InlineData(0x38, 4096, "", "2")]
        [InlineData(0x28, 1024, "T", "3")]
        public void Serial_picks_the_map_by_card_kind(int sak, int size, string marker, string mapMode)
        {
            // SAK 0x08 expects map 0, 0x28 expects map 1, 0x38 on a 4K dump expects map 2, and
            // 0x28 with T in block 8 expects map 3.
            PutCard(0xA1, (byte)sak, size, 8, marker, 9, "\u0001");
            NetworkStream ns = Connect();
            Ask(ns, "C\r");
            Assert.Equal("#SN:A1000000\r\n", Ask(ns, "S\r"));
            Assert.Equal(mapMode + "\r\n", Ask(ns, "m\r"));
        }

        [Fact]
        public void Read_answers_the_object_or_empty()
        {
            // Type byte 3 precedes the expiry in block 5. Object 1 falls in the all-zero sector 2
            // and so reads as #Empty.
            PutCard(0xB2, 0x08, 1024, 4, "BADGE7", 5, "\u00032030-01-01");
            NetworkStream ns = ConnectCard();
            Assert.Equal("BADGE7,3,2030-01-01\r\n", Ask(ns, "R,0\r"));
            Assert.Equal("#Empty\r\n", Ask(ns, "R,1\r"));
        }

        [Fact]
        public void Write_saves_the_object_cut_to_fit()
        {
            PutCard(0xC3, 0x08, 1024);
            NetworkStream ns = ConnectCard();
            // The 20-character ID keeps its first 16 characters and the 19-character expiry its
            // first 15. A fresh connection then reads the result back from the dump.
            Assert.Equal("#WOK\r\n", Ask(ns, "W,2,ABCDEFGHIJKLMNOPQRST,2,2031-12-31T23:59:59\r"));
            ns = ConnectCard();
            Assert.Equal("ABCDEFGHIJKLMNOP,2,2031-12-31T23:5\r\n", Ask(ns, "R,2\r"));
        }

        [Fact]
        public void Erase_empties_the_object()
        {
            PutCard(0xD4, 0x08, 1024, 4, "BADGE7", 5, "\u00032030-01-01");
            NetworkStream ns = ConnectCard();
            Assert.Equal("OK\r\n", Ask(ns, "E,0\r"));
            Assert.Equal("#Empty\r\n", Ask(ns, "R,0\r"));
        }

        [Fact]
        public void GIN_is_read_from_block_1()
        {
            PutCard(0xE5, 0x08, 1024, 1, "GIN-0042   ");
            NetworkStream ns = ConnectCard();
            Assert.Equal("GIN-0042\r\n", Ask(ns, "G\r"));
        }

        [Fact]
        public void Without_a_card_commands_answer_an_error()
        {
            // With no dump present no card answers: S gives an empty serial and every card command
            // gives #Error.
            File.Delete(Card);
            NetworkStream ns = Connect();
            Ask(ns, "C\r");
            Assert.Equal("#SN:\r\n", Ask(ns, "S\r"));
            Assert.Equal("#Error\r\n", Ask(ns, "R,0\r"));
            Assert.Equal("#Error\r\n", Ask(ns, "W,0,X,1,\r"));
            Assert.Equal("#Error\r\n", Ask(ns, "G\r"));
        }

        [Fact]
        public void Disconnect_closes_the_connection()
        {
            // D closes the connection, so Ask reads nothing.
            Assert.Equal("", Ask(Connect(), "D\r"));
        }
    }
}
