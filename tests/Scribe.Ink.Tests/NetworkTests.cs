using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Scribe.Info;
using Xunit;

namespace Scribe.Ink.Tests
{
    /// <summary>Two members of a group over the loopback peer mesh, as two programs would be.</summary>
    public class NetworkTests
    {
        /// <summary>
        /// Polls up to 100 times at 50 ms, about 5 seconds in all. The final check of the condition
        /// decides the result.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// A fresh name keeps one test's group apart from every other run.
        /// </summary>
        private static string NewGroupName() { return "test-" + Guid.NewGuid().ToString("N"); }

        [Fact]
        public void GroupChatReachesEveryMemberTheSenderIncluded()
        {
            string name = NewGroupName();
            Group a = new Group(), b = new Group();
            List<string> atA = new List<string>(), atB = new List<string>();
            // Chat is raised on a network thread, so the list is locked while it is written.
            a.chatHappened += (text, e) => { lock (atA) atA.Add(text); };
            b.chatHappened += (text, e) => { lock (atB) atB.Add(text); };
            try
            {
                a.join(name, "pw");
                b.join(name, "pw");
                Assert.True(WaitFor(() => a.OnlineStatus && b.OnlineStatus));

                Assert.True(a.sendChat("hello"));

                // The sender also receives its own message.
                Assert.True(WaitFor(() => atA.Contains("hello") && atB.Contains("hello")));
            }
            finally
            {
                a.quit();
                b.quit();
            }
        }

        [Fact]
        public void WhenTheOtherMemberLeavesTheGroupGoesOfflineAndSendingFails()
        {
            string name = NewGroupName();
            Group a = new Group(), b = new Group();
            int offline = 0;
            // Offline is raised on another thread, hence the interlocked count.
            a.Offline += e => Interlocked.Increment(ref offline);
            try
            {
                a.join(name, "pw");
                b.join(name, "pw");
                Assert.True(WaitFor(() => a.OnlineStatus && b.OnlineStatus));

                b.quit(); // a relays the mesh, so b's leaving leaves a alone

                Assert.True(WaitFor(() => !a.OnlineStatus && offline > 0));
                Assert.False(a.sendChat("anyone?"));
            }
            finally
            {
                a.quit();
            }
        }

        /// <summary>The message box that Group shows on its connection thread, closed by the test.</summary>
        private static Form OpenMessageBox()
        {
            // The form is found by its type name, searching from the most recently opened form.
            for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
                if (Application.OpenForms[i].GetType().Name == "MessageBoxForm")
                    return Application.OpenForms[i];
            return null;
        }

        [Fact]
        public void JoiningWithTheWrongPasswordIsRefused()
        {
            string name = NewGroupName();
            Group a = new Group(), b = new Group();
            Form box = null;
            try
            {
                a.join(name, "pw");
                Thread.Sleep(300); // a relays the mesh, with its password
                b.join(name, "wrong");

                // The box is kept in a variable so that the finally block can close it.
                Assert.True(WaitFor(() => (box = OpenMessageBox()) != null));
                Assert.Contains("password is wrong", Ui.Field<string>(box, "msgbox_text"));
                Thread.Sleep(300);
                // After the refusal, a has no other member and so stays offline.
                Assert.False(a.OnlineStatus);
                Assert.False(b.sendChat("let me in"));
            }
            finally
            {
                if (box != null)
                    box.Invoke((MethodInvoker)box.Close);
                a.quit();
                b.quit();
            }
        }

        [Fact]
        public void AMemberArrivingOnTheNetworkThreadGetsALayerMenuOnTheUIThread()
        {
            GroupControl groupTree = new GroupControl();
            groupTree.Visible = false; // the side bar's Group panel starts hidden
            Form form = new Form();
            form.Controls.Add(groupTree);
            // Shown so that the controls have handles for the network thread's call to be
            // marshalled onto.
            form.Show();
            try
            {
                string member = Guid.NewGuid().ToString();
                Thread network = new Thread(() => ScribeNetwork.Group.NetSendGroup(new GroupEventArgs(member, "Bob")));
                network.Start();
                // Messages are pumped while the network thread runs; without this, a call it
                // marshals to this thread could never run.
                while (network.IsAlive)
                    Application.DoEvents();

                PeerTreeNode node = (PeerTreeNode)groupTree.Users[0];
                Assert.Equal(new Guid(member), node.Guid);
                Assert.False(node.ContextMenuStrip.InvokeRequired);
                ((ToolStripMenuItem)node.ContextMenuStrip.Items[0]).PerformClick(); // Layer Enabled
                // The first menu item switches the member's layer off.
                Assert.False(node.LayerEnabled);
            }
            finally
            {
                groupTree.Dispose();
                form.Close();
            }
        }

        [Fact]
        public void WhenTheRelayLeavesTheOthersElectANewOne()
        {
            string name = NewGroupName();
            Group a = new Group(), b = new Group(), c = new Group();
            List<string> atC = new List<string>();
            c.chatHappened += (text, e) => { lock (atC) atC.Add(text); };
            try
            {
                a.join(name, "pw");
                // a must be in the group, and relaying, before the others join, so that a is the
                // relay.
                Assert.True(WaitFor(() => a.GroupName != null));
                Thread.Sleep(300);
                b.join(name, "pw");
                c.join(name, "pw");
                Assert.True(WaitFor(() => b.OnlineStatus && c.OnlineStatus));

                a.quit();
                Thread.Sleep(300);

                // b can send again only once b and c have chosen a new relay.
                Assert.True(WaitFor(() => b.OnlineStatus && b.sendChat("still here")));
                Assert.True(WaitFor(() => atC.Contains("still here")));
            }
            finally
            {
                b.quit();
                c.quit();
            }
        }

        [Fact]
        public void ASubnetInviteIsRaisedOnlyAtTheInvitedMember()
        {
            SubNetGroup a = new SubNetGroup(), b = new SubNetGroup();
            Guid mesh = Guid.NewGuid();
            List<string> invitedA = new List<string>(), invitedB = new List<string>();
            a.ReceivedInvite += (n, p, from, to) => { lock (invitedA) invitedA.Add(n + "/" + p); };
            b.ReceivedInvite += (n, p, from, to) => { lock (invitedB) invitedB.Add(n + "/" + p); };
            try
            {
                a.setupConnection(mesh);
                b.setupConnection(mesh);
                Assert.True(WaitFor(() => a.OnlineStatus && b.OnlineStatus));

                // Both instances share the one GlobalInfo.Guid, so the first invite is addressed
                // to each of them, the sender included. The second invite names no one here.
                Assert.True(a.Invite("team", "pw", new GroupEventArgs(GlobalInfo.Guid, "me")));
                Assert.True(a.Invite("team", "pw", new GroupEventArgs(Guid.NewGuid().ToString(), "someone else")));

                Assert.True(WaitFor(() => invitedA.Count == 1 && invitedB.Count == 1));
                // Gives a wrongly delivered second invite time to arrive before the list is
                // checked.
                Thread.Sleep(300);
                Assert.Equal(new[] { "team/pw" }, invitedA);
            }
            finally
            {
                a.Shutdown();
                b.Shutdown();
            }
        }
    }
}
