/*
 * Tests three Calabash.Common pieces: the queued message consumer, the AES text cipher and the
 * value equality of CompareObject.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Calabash.Common;
using Xunit;

namespace Plugin.Tests.Calabash
{
    public class CommonTests
    {
        class Consumer : MessageConsumerAbstract<int>
        {
            public readonly BlockingCollection<int> Seen = new BlockingCollection<int>();
            public Consumer() : base(null) { }
            public override void ConsumerHandler(int data)
            {
                // Message 2 throws, to show that a handler fault drops only that message.
                if (data == 2) throw new InvalidOperationException("handler fault");
                Seen.Add(data);
            }
        }

        [Fact]
        public void Consumer_delivers_in_order_once_started_and_outlives_a_faulty_message()
        {
            var consumer = new Consumer();
            for (var i = 1; i <= 3; i++) consumer.EnqueueMessage(i);
            // Messages queued before Start aren't delivered; 200 ms pass with nothing seen.
            Assert.False(consumer.Seen.TryTake(out _, 200));
            consumer.Start();
            consumer.EnqueueMessage(4);
            var seen = new List<int>();
            for (var i = 0; i < 3; i++)
            {
                Assert.True(consumer.Seen.TryTake(out var v, 5000));
                seen.Add(v);
            }
            // Order is kept across the queue, 4 arrives although it was sent after Start, and 2 is
            // missing.
            Assert.Equal(new[] { 1, 3, 4 }, seen);
        }

        [Fact]
        public void Aes_round_trip_needs_the_same_key()
        {
            var text = "背景音乐 bgm ♪";
            var cipher = new AesCryptoProvider("key-1").Encrypt(text);
            // The cipher text is upper-case hex.
            Assert.Matches("^[0-9A-F]+$", cipher);
            Assert.Equal(text, new AesCryptoProvider("key-1").Decrypt(cipher));
            // This passes whether the wrong key throws on decryption or decrypts to other text.
            Assert.ThrowsAny<Exception>(() => Assert.Equal(text, new AesCryptoProvider("key-2").Decrypt(cipher)));
            Assert.Equal("", new AesCryptoProvider("key-1").Encrypt(null));
        }

        class Point : CompareObject
        {
            public int X; public string Y;
            /// <summary>
            /// Equality compares these values in order.
            /// </summary>
            protected override IEnumerable<object> GetCompareValue() { yield return X; yield return Y; }
        }

        class OtherPoint : Point { }

        [Fact]
        public void CompareObject_equality_is_by_type_and_values()
        {
            Assert.True(new Point { X = 1, Y = null } == new Point { X = 1, Y = null });
            Assert.Equal(new Point { X = 1, Y = "a" }.GetHashCode(), new Point { X = 1, Y = "a" }.GetHashCode());
            Assert.True(new Point { X = 1, Y = "a" } != new Point { X = 2, Y = "a" });
            // The same values in a derived type are not equal, and the operators handle null on
            // either side.
            Assert.False(new Point { X = 1 }.Equals(new OtherPoint { X = 1 }));
            Assert.False(new Point() == null);
            Assert.True((Point)null == null);
        }
    }
}
