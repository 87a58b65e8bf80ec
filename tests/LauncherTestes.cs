/*
 * Runs the built Launcher.exe under mono as a child process and checks what it leaves on disk, in
 * its log and on screen. Each test instance gets its own temporary folder, and the launcher's data
 * folder, temp folder and update address all point into it or at a local python http.server.
 * Servir publishes a version with publicar.sh and starts the server, Iniciar launches with
 * whatever porta holds, and RodarAteAbrir waits for the launcher to exit and the game to write
 * aberto.txt. Error dialogs are dismissed and the window is dragged with xdotool. Dispose kills
 * both processes and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Each test starts the built Launcher.exe under mono, as a user does, with fresh
// XDG_DATA_HOME and TMPDIR, against python's http.server serving what
// stubs/publicar.sh published. All in one class: they share one display.
public class LauncherTestes : IDisposable
{
    /// <summary>
    /// Climbs four folders from the test output folder, so it assumes the test binaries sit that
    /// deep below the folder holding stubs and src.
    /// </summary>
    static readonly string Projeto = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with an empty folder.
    /// </summary>
    readonly string pasta = Directory.CreateTempSubdirectory("launcher-").FullName;
    string Pub => Path.Combine(pasta, "pub");
    string Tmp => Path.Combine(pasta, "tmp");
    string Dados => Path.Combine(pasta, "dados", "STFU");
    string App => Path.Combine(Dados, "app");
    string Aberto => Path.Combine(App, "aberto.txt");
    /// <summary>
    /// Versao and Log reread their file on every access and throw if it does not exist yet, which
    /// is why DialogoDeErro checks File.Exists before reading Log.
    /// </summary>
    string Versao => File.ReadAllText(Path.Combine(Dados, "versao.txt"));
    string Log => File.ReadAllText(Path.Combine(Dados, "launcher.log"));
    /// <summary>
    /// Set by Servir or by ArrastaAJanela before Iniciar reads it; if neither runs, it stays 0.
    /// </summary>
    int porta;
    Process servidor, launcher;
    /// <summary>
    /// Started but never accepted from, so connections to it sit in the backlog and get no reply.
    /// </summary>
    TcpListener mudo;

    public void Dispose()
    {
        // Kill(true) also ends the process's descendants.
        foreach (Process p in new[] { servidor, launcher })
            if (p != null && !p.HasExited) p.Kill(true);
        mudo?.Stop();
        Directory.Delete(pasta, true);
    }

    static Process Rodar(string arquivo, string args, params (string, string)[] env)
    {
        var info = new ProcessStartInfo(arquivo, args) { UseShellExecute = false };
        // These values are added to the inherited environment and replace any variables with the
        // same name.
        foreach (var (k, v) in env) info.Environment[k] = v;
        return Process.Start(info);
    }

    static void Esperar(Func<bool> condicao, int segundos = 30)
    {
        var fim = DateTime.Now.AddSeconds(segundos);
        // Polls every 200 ms and fails the test with "tempo esgotado" once the deadline passes, so
        // the default 30 seconds allows about 150 checks.
        while (!condicao()) { Assert.True(DateTime.Now < fim, "tempo esgotado"); Thread.Sleep(200); }
    }

    static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a port; the listener is stopped at once so python can bind that
        // port.
        l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
    }

    void Publicar(string versao) =>
        Assert.True(Rodar("bash", $"{Projeto}/stubs/publicar.sh {Pub} {versao}").WaitForExit(60000));

    void Servir(string versao)
    {
        Publicar(versao);
        porta = PortaLivre();
        servidor = Rodar("python3", $"-m http.server --bind 127.0.0.1 --directory {Pub} {porta}");
        // python needs a moment to bind, so this retries a TCP connect until one succeeds.
        Esperar(() => { try { new TcpClient("127.0.0.1", porta).Dispose(); return true; } catch (SocketException) { return false; } });
    }

    // the one helper that runs the launcher
    Process Iniciar()
    {
        // Must exist beforehand, since the tests list *.zip files in it and Directory.GetFiles
        // throws on a missing folder.
        Directory.CreateDirectory(Tmp);
        launcher = Rodar("mono", Path.Combine(Projeto, "src/bin/Debug/net48/Launcher.exe"),
            ("XDG_DATA_HOME", Path.Combine(pasta, "dados")), ("TMPDIR", Tmp),
            ("ATUALIZACOES", $"http://127.0.0.1:{porta}"));
        return launcher;
    }

    void RodarAteAbrir()
    {
        // Removing the old marker makes the wait below succeed only for this run, which matters
        // when a test launches twice.
        if (File.Exists(Aberto)) File.Delete(Aberto);
        Assert.True(Iniciar().WaitForExit(60000), "o launcher não saiu");
        Esperar(() => File.Exists(Aberto));
    }

    static string Xdotool(string args)
    {
        var p = new Process { StartInfo = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true } };
        p.Start(); string saida = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return saida;
    }

    [Fact]
    public void PrimeiraInstalacao()
    {
        Servir("1.0");
        RodarAteAbrir();
        Assert.True(File.Exists(Path.Combine(App, "STFU.exe")));
        Assert.Equal("1.0", Versao);
        Assert.Contains("aberto em " + App, File.ReadAllText(Aberto));
        Assert.Empty(Directory.GetFiles(Tmp, "*.zip"));
        Assert.Matches("baixando… [0-9]+ de [0-9]+ MB", Log);
    }

    [Fact]
    public void Atualizacao()
    {
        Servir("1.0");
        RodarAteAbrir();
        // A file present only in the old copy shows whether the update replaces the folder instead
        // of copying over it.
        File.WriteAllText(Path.Combine(App, "so-da-velha.txt"), "");
        Publicar("1.1");
        RodarAteAbrir();
        Assert.Equal("1.1", Versao);
        Assert.False(File.Exists(Path.Combine(App, "so-da-velha.txt")));
        // The .novo and .velho folders beside app must not remain after the swap.
        Assert.False(Directory.Exists(App + ".novo") || Directory.Exists(App + ".velho"));
    }

    [Theory]
    [InlineData("em dia", "tudo em dia — abrindo")]
    [InlineData("sem servidor", "sem conexão — abrindo a versão instalada")]
    [InlineData("sem zip", "não deu para atualizar — abrindo o que já estava aqui")]
    public void AbreSemBaixar(string caso, string linha)
    {
        Servir("1.0");
        RodarAteAbrir();
        if (caso == "sem servidor") servidor.Kill();
        // The manifest then announces 1.1 while its zip is missing on the server.
        if (caso == "sem zip") { Publicar("1.1"); File.Delete(Path.Combine(Pub, "stfu-1.1.zip")); }
        RodarAteAbrir();
        Assert.Contains(linha, Log);
        Assert.DoesNotContain("baixando…", Log);
        Assert.Equal("1.0", Versao);
    }

    [Theory]
    [InlineData("sha errado", "conferindo o arquivo…")]
    [InlineData("não é manifesto", "procurando atualização…")]
    [InlineData("sem zip", "baixando o STFU…")]
    [InlineData("sem jogo no zip", "pronto — abrindo")]
    public void DialogoDeErro(string caso, string ultimaLinha)
    {
        Servir("1.0");
        string manifesto = Path.Combine(Pub, "versao.json"), zip = Path.Combine(Pub, "stfu-1.0.zip");
        if (caso == "sha errado")
            File.WriteAllText(manifesto, File.ReadAllText(manifesto).Replace("\"sha256\": \"", "\"sha256\": \"00"));
        if (caso == "não é manifesto") File.WriteAllText(manifesto, "<html>oi</html>");
        if (caso == "sem zip") File.Delete(zip);
        if (caso == "sem jogo no zip")
        {
            // A manifest with no sha256 field, plus a zip holding only leia.txt and no STFU.exe.
            File.WriteAllText(manifesto, "{ \"versao\": \"1.0\", \"arquivo\": \"stfu-1.0.zip\" }");
            File.Delete(zip);
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create)) z.CreateEntry("leia.txt");
        }
        Process p = Iniciar();
        // ultimaLinha is the last progress line logged before the error is expected.
        Esperar(() => File.Exists(Path.Combine(Dados, "launcher.log")) && Log.Contains(ultimaLinha));
        Thread.Sleep(3000);
        // Still running after 3 s means the launcher is waiting on the dialog.
        Assert.False(p.HasExited, "saiu sem mostrar o erro");
        // Presses Return until the launcher exits; each try waits up to 1 s.
        Esperar(() => { Xdotool("key Return"); return p.WaitForExit(1000); });
        Assert.False(File.Exists(Aberto));
        if (caso == "sha errado")
        {
            Assert.False(Directory.Exists(App));
            Assert.Empty(Directory.GetFiles(Tmp, "*.zip"));
        }
    }

    [Fact]
    public void ArrastaAJanela()
    {
        mudo = new TcpListener(IPAddress.Loopback, 0);
        mudo.Start();
        porta = ((IPEndPoint)mudo.LocalEndpoint).Port;
        Iniciar();
        // --sync blocks until a visible window named exactly STFU exists; the first id is used.
        string janela = Xdotool("search --sync --onlyvisible --name ^STFU$").Split('\n')[0];
        foreach (int y in new[] { 50, 130 })   // a marca, depois o recado
        {
            Thread.Sleep(1000);
            var (x0, y0) = Posicao(janela);
            // Presses at (x0+220, y0+y), moves 30 right and 20 down, then releases, so the window
            // should move by the same offset.
            Xdotool($"mousemove {x0 + 220} {y0 + y} sleep 0.3 mousedown 1 sleep 0.3 " +
                    $"mousemove {x0 + 250} {y0 + y + 20} sleep 0.3 mouseup 1 sleep 0.5");
            Assert.Equal((x0 + 30, y0 + 20), Posicao(janela));
        }
    }

    static (int, int) Posicao(string janela)
    {
        // The second line of getwindowgeometry output looks like "Position: X,Y (screen: N)"; the
        // text between ':' and '(' is split on the comma.
        string linha = Xdotool("getwindowgeometry " + janela).Split('\n')[1];
        int[] xy = linha.Split(':')[1].Split('(')[0].Split(',').Select(s => int.Parse(s.Trim())).ToArray();
        return (xy[0], xy[1]);
    }
}
