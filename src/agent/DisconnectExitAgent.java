import java.lang.instrument.Instrumentation;
import java.net.InetAddress;
import java.net.ServerSocket;

/**
 * Java agent the launcher starts the game with: -javaagent:disconnect-exit-agent.jar=127.0.0.1:PORT.
 * PORT is the launcher's local account tunnel. The tunnel ends a few minutes after the game's
 * server connection closes; once its port can be bound again the game has lost its server, so the
 * agent ends the game instead of leaving it in the menus.
 */
public final class DisconnectExitAgent {
    private DisconnectExitAgent() { }

    public static void premain(String arguments, Instrumentation instrumentation) {
        int colon = arguments == null ? -1 : arguments.lastIndexOf(':');
        if (colon <= 0) return;
        final String host = arguments.substring(0, colon);
        final int port = Integer.parseInt(arguments.substring(colon + 1));
        Thread watcher = new Thread(new Runnable() {
            public void run() {
                while (true) {
                    try { Thread.sleep(2000); } catch (InterruptedException stop) { return; }
                    if (tunnelClosed(host, port)) {
                        System.err.println("RalriVo: account tunnel closed, exiting the game.");
                        System.exit(0);
                    }
                }
            }
        }, "ralrivo-disconnect-exit");
        watcher.setDaemon(true);
        watcher.start();
    }

    static boolean tunnelClosed(String host, int port) {
        try (ServerSocket probe = new ServerSocket(port, 1, InetAddress.getByName(host))) {
            return true;
        } catch (Exception inUse) {
            return false;
        }
    }
}
