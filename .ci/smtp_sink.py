"""A local SMTP sink for the mail tests: stores each received message as a file in a folder."""
import asyncore, os, smtpd, sys, time, warnings
warnings.filterwarnings("ignore")

class Sink(smtpd.SMTPServer):
    def process_message(self, peer, mailfrom, rcpttos, data, **kwargs):
        name = os.path.join(self.folder, "%d.eml" % time.time_ns())
        with open(name + ".tmp", "wb") as f:
            f.write(("X-Rcpt: %s\r\n" % ",".join(rcpttos)).encode() + (data if isinstance(data, bytes) else data.encode()))
        os.rename(name + ".tmp", name)

port, folder = int(sys.argv[1]), sys.argv[2]
os.makedirs(folder, exist_ok=True)
server = Sink(("127.0.0.1", port), None, decode_data=False)
server.folder = folder
asyncore.loop()
