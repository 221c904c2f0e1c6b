using System;
using System.IO;
using RenleTec;
using StandIn;
using Xunit;

namespace MibeVio.Tests
{
    public class AccountsTests
    {
        [Fact]
        public void Saved_account_gives_codes_until_removed_then_its_token_is_revoked()
        {
            StandInServer s = Env.Serve(Env.Game(), 1);
            try
            {
                Accounts.Load();
                Accounts.Answer added = Accounts.Add("hero", "sunrise1", "");
                Assert.Null(added.Error);
                SavedAccount saved = Accounts.Find("hero");
                Assert.True(saved.Ticked);
                string token = saved.Token;

                Accounts.Load();                                  // the encrypted file round-trips
                Assert.Equal(token, Accounts.Find("HERO").Token);
                Assert.True(Accounts.Find("hero").Ticked);

                Accounts.Answer first = Accounts.Code("hero"), second = Accounts.Code("hero");
                Assert.Null(first.Error);
                Assert.Equal(16, first.Value.Length);
                Assert.NotEqual(first.Value, second.Value);

                Accounts.Remove("hero");
                Assert.Null(Accounts.Find("hero"));
                Accounts.List.Add(new SavedAccount { Login = "hero", Token = token });
                Assert.Equal("revoked", Accounts.Code("hero").Error);
                Assert.Null(Accounts.Find("hero"));              // dropped once the server revoked it
            }
            finally { s.Stop(); }
        }

        [Fact]
        public void Add_with_a_wrong_password_saves_nothing_and_an_unreachable_site_is_offline()
        {
            StandInServer s = Env.Serve(Env.Game(), 1);
            Accounts.Load();
            int before = Accounts.List.Count;
            Assert.Equal("wrong", Accounts.Add("guard", "nope", "").Error);
            Assert.Equal("need_code", Accounts.Add("guard", "moonlit2", "").Error);
            Assert.Equal(before, Accounts.List.Count);
            // With the listener closed, the request cannot connect, which Accounts reports as
            // offline.
            s.Stop();
            Assert.Equal("offline", Accounts.Add("guard", "moonlit2", "4711").Error);
        }

        [Fact]
        public void A_login_typed_in_the_game_is_claimed_once_the_game_side_recorded_its_hash()
        {
            StandInServer s = Env.Serve(Env.Game(), 1);
            try
            {
                Accounts.Load();
                bool changed = false;
                Action seen = delegate { changed = true; };
                Accounts.Changed += seen;
                string secret = Guid.NewGuid().ToString("N");
                Assert.Equal("none", Accounts.Claim(secret).Error);

                // Posts what the game's login server would: only the SHA-256 hex of the secret.
                // The claim endpoint hashes the secret Claim sends, finds guard and deletes the
                // entry, so a claim works once.
                Env.Post(s, "/standin/typed", "{\"login\":\"guard\",\"password\":\"moonlit2\",\"hash\":\"" + StandInServer.Sha256Hex(secret) + "\"}");
                Accounts.Answer claimed = Accounts.Claim(secret);
                Accounts.Changed -= seen;
                Assert.Null(claimed.Error);
                Assert.Equal("guard", claimed.Login);
                Assert.True(changed);
                Assert.Equal(16, Accounts.Code("guard").Value.Length);
                Accounts.Remove("guard");
            }
            finally { s.Stop(); }
        }

        [Fact]
        public void Ticket_is_accepted_for_the_published_version_only()
        {
            // The ticket endpoint accepts only a version equal to the published 7; version 6 gets
            // old_version, which Ticket.Send is expected to report as refused.
            StandInServer s = Env.Serve(Env.Game(), 7);
            try
            {
                string info;
                Assert.True(Ticket.Send(7, out info));
                Assert.False(Ticket.Send(6, out info));
                Assert.Contains("refused", info);
            }
            finally { s.Stop(); }
        }
    }
}
