// Stand-in for the audio server: it keeps the audio routes that stand, with their properties, and
// prints each operation as the audio server would apply it. See README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using STM.Enums;
using STM.Objects;

namespace STM
{
    /// <summary>
    /// Audio between a user (Source) and a user or session (Target), with its properties, such
    /// as the source's mic and speaker mute.
    /// </summary>
    public class AudioRoute
    {
        internal AudioRoute(IItem src, IItem dst)
        {
            Source = src;
            Target = dst;
            Properties = new Dictionary<string, object>();
        }

        public IItem Source { get; private set; }
        public IItem Target { get; private set; }
        public Dictionary<string, object> Properties { get; private set; }

        public override string ToString()
        {
            return Source + " -> " + Target + " [" + string.Join(", ", Properties.Select(p => p.Key + "=" + p.Value)) + "]";
        }
    }

    /// <summary>
    /// Audio operations of one connection. Operations without a source act for the connection's
    /// user.
    /// </summary>
    public class AudioOperations
    {
        private readonly Server server;
        private readonly IUser user;

        internal AudioOperations(Server server, IUser user)
        {
            this.server = server;
            this.user = user;
        }

        /// <summary>
        /// src hears dst, with the properties of both ends, dst's last.
        /// </summary>
        public void Monitor(IClassRoom classroom, IItem src, IItem dst, PropertyBag srcpb, PropertyBag dstpb)
        {
            Apply("monitor", src, dst, srcpb.Concat(dstpb));
        }

        /// <summary>
        /// The connection's user joins the session's group audio.
        /// </summary>
        public void StartAudio(IClassRoom classroom, ISession dst, PropertyBag pb)
        {
            Apply("start", user, dst, pb);
        }

        public void SetProperties(IClassRoom classroom, IItem src, IItem dst, PropertyBag pb, UtilPropertySetType type)
        {
            Apply("set", src, dst, pb);
        }

        /// <summary>
        /// Sets the user's properties under the session.
        /// </summary>
        public void SetAudioPropertiesUnderSession(IClassRoom classroom, ISession session, IUser usr, PropertyBag pb)
        {
            SetProperties(classroom, usr, session, pb, UtilPropertySetType.SetPropertyOfAudio);
        }

        public void EndAudio(IClassRoom classroom, IItem src, IItem dst)
        {
            AudioRoute route = server.FindRoute(src, dst);
            if (route == null)
                return;
            server.Routes.Remove(route);
            Console.WriteLine("audio {0} {1}", "end".PadRight(7), route);
        }

        /// <summary>
        /// The connection's user leaves the session's group audio.
        /// </summary>
        public void EndAudio(IClassRoom classroom, ISession ses)
        {
            EndAudio(classroom, user, ses);
        }

        /// <summary>
        /// Starts the audio from src to dst, unless it stands, and sets the properties on it.
        /// </summary>
        private void Apply(string what, IItem src, IItem dst, IEnumerable<KeyValuePair<string, object>> props)
        {
            AudioRoute route = server.FindRoute(src, dst);
            if (route == null)
            {
                route = new AudioRoute(src, dst);
                server.Routes.Add(route);
            }
            foreach (KeyValuePair<string, object> p in props)
                route.Properties[p.Key] = p.Value;
            Console.WriteLine("audio {0} {1}", what.PadRight(7), route);
        }
    }
}
