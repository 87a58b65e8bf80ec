/*
 * Keeps a locally installed copy of the game up to date and then launches it. A borderless window
 * shows a status line and a progress bar, and a background thread started when the window is shown
 * does the work. That thread fetches a version manifest and compares it with the version recorded
 * on disk. If they differ, or the executable is missing, it downloads the zip, checks its SHA-256
 * when the manifest gives one, extracts it beside the install folder and swaps the folders. It
 * then starts the game, falling back to the existing copy where it can. UI updates from the worker
 * are marshalled to the UI thread with BeginInvoke.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class Programa
{
    /// <summary>
    /// The ATUALIZACOES environment variable overrides the built-in default, and both the manifest
    /// and the zip named in it are resolved relative to this base.
    /// </summary>
    static readonly string Base = Environment.GetEnvironmentVariable("ATUALIZACOES") ?? "https://jogo.example/atualizacoes"; // manifesto + setup

    static readonly string Raiz = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "STFU");
    static readonly string DirApp     = Path.Combine(Raiz, "app");
    /// <summary>
    /// The recorded installed version, compared verbatim (after Trim) with the manifest's versao
    /// field to decide whether to update.
    /// </summary>
    static readonly string ArqVersao  = Path.Combine(Raiz, "versao.txt");
    static readonly string Executavel = Path.Combine(DirApp, "STFU.exe");
    static readonly string ArqLog     = Path.Combine(Raiz, "launcher.log");

    /// <summary>
    /// The first call in a process truncates the log and later calls append timestamped lines. Any
    /// IO error is swallowed, so logging can never abort an update.
    /// </summary>
    internal static void Log(string linha)
    {
        try
        {
            Directory.CreateDirectory(Raiz);
            if (!logLimpo) { logLimpo = true; File.WriteAllText(ArqLog, ""); }
            File.AppendAllText(ArqLog, DateTime.Now.ToString("HH:mm:ss") + "  " + linha + Environment.NewLine);
        }
        catch { }
    }
    static bool logLimpo;

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        // Forces TLS 1.2 for the WebClient requests made later.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Blocks until the window closes, and closing it ends the process.
        Application.Run(new Janela());
    }

    // A janelinha: marca do jogo no topo, recado embaixo, barra de progresso.
    class Janela : Form
    {
        readonly Label marca = new Label();
        readonly Label recado = new Label();
        readonly ProgressBar barra = new ProgressBar();
        Point arraste;

        public Janela()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(440, 240);
            BackColor = Color.FromArgb(10, 10, 12);
            ShowInTaskbar = true;
            Text = "STFU";

            marca.Text = "STFU";
            marca.ForeColor = Color.White;
            marca.Font = new Font("Impact", 52);
            marca.TextAlign = ContentAlignment.MiddleCenter;
            marca.Dock = DockStyle.Top;
            marca.Height = 110;

            recado.Text = "conectando…";
            recado.ForeColor = Color.FromArgb(150, 152, 160);
            recado.Font = new Font("Segoe UI", 9);
            recado.TextAlign = ContentAlignment.MiddleCenter;
            recado.Dock = DockStyle.Top;
            recado.Height = 40;

            barra.Style = ProgressBarStyle.Marquee;
            barra.MarqueeAnimationSpeed = 30;
            barra.Height = 4;
            barra.Dock = DockStyle.Bottom;

            // Docked controls lay out from the last added backwards, so barra claims the bottom
            // edge, marca claims the top, and recado stacks beneath marca. Reordering these Adds
            // changes the layout.
            Controls.Add(recado);
            Controls.Add(marca);
            Controls.Add(barra);

            // A borderless form has no title bar, so dragging is done by hand: remember the press
            // point, then shift the window by the pointer's offset from it.
            MouseDown += delegate(object s, MouseEventArgs e) { arraste = e.Location; };
            MouseMove += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                    Location = new Point(Location.X + e.X - arraste.X, Location.Y + e.Y - arraste.Y);
            };
            foreach (Control c in Controls)
            {
                // os filhos cobrem a janela e engolem o clique; repassa para o
                // formulário com a coordenada corrigida
                Control alvo = c;
                // Child coordinates are relative to the child, so adding alvo.Top converts y to
                // form coordinates. For example, a press at y=10 in recado (Top 110) stores 120. x
                // needs no shift because the docked children start at the form's left edge.
                alvo.MouseDown += delegate(object s, MouseEventArgs e) { arraste = new Point(e.X, e.Y + alvo.Top); };
                alvo.MouseMove += delegate(object s, MouseEventArgs e)
                {
                    if (e.Button == MouseButtons.Left)
                        Location = new Point(Location.X + e.X - arraste.X, Location.Y + e.Y + alvo.Top - arraste.Y);
                };
            }

            // Running Trabalhar off the UI thread keeps the window repainting during network and
            // disk work. IsBackground lets Close end the process without waiting for it.
            Shown += delegate { Thread t = new Thread(Trabalhar); t.IsBackground = true; t.Start(); };
        }

        // atualiza o recado e o log
        void Dizer(string texto) { Programa.Log(texto); MostrarSemLog(texto); }

        // atualiza só o recado da janela, sem gravar no log (o progresso do
        // download chega muitas vezes por segundo)
        void MostrarSemLog(string texto)
        {
            // BeginInvoke queues the change on the UI thread without blocking the worker.
            if (InvokeRequired) BeginInvoke(new Action(delegate { recado.Text = texto; }));
            else recado.Text = texto;
        }

        // pct < 0 volta para a barra contínua (marquee)
        void Progresso(int pct)
        {
            // When called from the worker, it re-enters itself on the UI thread.
            if (InvokeRequired) { BeginInvoke(new Action(delegate { Progresso(pct); })); return; }
            if (pct < 0) { barra.Style = ProgressBarStyle.Marquee; return; }
            barra.Style = ProgressBarStyle.Continuous;
            // Values outside the range are clamped, so 130 shows as 100.
            barra.Value = Math.Min(100, Math.Max(0, pct));
        }

        void Fechar()
        {
            if (InvokeRequired) { BeginInvoke(new Action(delegate { Close(); })); return; }
            Close();
        }

        void Trabalhar()
        {
            Programa.Log("--- launcher iniciado, instalado em " + Raiz);
            // meu is null when nothing has been installed yet, which also picks the "baixando"
            // wording below.
            string meu = File.Exists(ArqVersao) ? File.ReadAllText(ArqVersao).Trim() : null;

            Manifesto m;
            try { Dizer("procurando atualização…"); m = Manifesto.Buscar(Base + "/versao.json"); }
            catch (Exception e)
            {
                // sem conexão, mas já tem o jogo aqui: abre o que tem
                if (meu != null && File.Exists(Executavel))
                { Dizer("sem conexão — abrindo a versão instalada"); Thread.Sleep(900); Abrir(); return; }
                Falhar("Não deu para falar com o servidor.\n\n" + e.Message); return;
            }

            // An update is skipped only when the versions match and the executable exists, so a
            // deleted executable forces a reinstall of the same version.
            if (meu == m.Versao && File.Exists(Executavel))
            { Dizer("tudo em dia — abrindo"); Thread.Sleep(500); Abrir(); return; }

            try
            {
                Dizer(meu == null ? "baixando o STFU…" : "atualizando para " + m.Versao + "…");
                string tmpArq = Path.Combine(Path.GetTempPath(), "stfu-" + m.Versao + ".zip");
                Baixar(Base + "/" + m.Arquivo, tmpArq);

                // Verification runs only when the manifest has a sha256 field; without one the zip
                // is installed unchecked.
                if (!string.IsNullOrEmpty(m.Sha256))
                {
                    Dizer("conferindo o arquivo…");
                    Progresso(-1);
                    string hash = Hash(tmpArq);
                    // Hash returns uppercase hex, so the comparison ignores case.
                    if (!string.Equals(hash, m.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(tmpArq);
                        Falhar("O arquivo baixado não confere com o do servidor.\n\nEsperado: " + m.Sha256 + "\nObtido:   " + hash);
                        return;
                    }
                }

                Dizer("instalando… (pode levar um minuto em disco lento)");
                Progresso(-1);
                Instalar(tmpArq, m.Versao);
                // The temp zip is removed only after a successful install; if anything throws, the
                // catch below leaves it in place.
                File.Delete(tmpArq);

                Dizer("pronto — abrindo");
                Thread.Sleep(400);
                Abrir();
            }
            catch (Exception e)
            {
                // Any failure in download, check or install falls back to launching whatever
                // executable is already present.
                if (File.Exists(Executavel))
                { Dizer("não deu para atualizar — abrindo o que já estava aqui"); Thread.Sleep(1200); Abrir(); }
                else Falhar("Falhou ao instalar.\n\n" + e.Message);
            }
        }

        /// <summary>
        /// Turns the event-based download into a blocking call. The completion handler records the
        /// error and sets the event, and the worker waits on it and then rethrows the error into
        /// Trabalhar's catch.
        /// </summary>
        void Baixar(string url, string destino)
        {
            using (WebClient web = new WebClient())
            {
                ManualResetEvent fim = new ManualResetEvent(false);
                Exception erro = null;
                int faixaLogada = -1;
                int ultimoPct = -1;
                int ultimoAviso = 0;

                web.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                {
                    int pct = e.ProgressPercentage;
                    int agora = Environment.TickCount;
                    // Repeated reports of the same percentage are dropped unless 400 ms have
                    // passed, while a new percentage is always shown.
                    if (pct == ultimoPct && agora - ultimoAviso < 400) return;
                    ultimoPct = pct;
                    ultimoAviso = agora;

                    // Byte counts become whole megabytes in invariant culture; 5242880 bytes
                    // displays as 5.
                    string texto = string.Format(CultureInfo.InvariantCulture, "baixando… {0:0} de {1:0} MB",
                        e.BytesReceived / 1048576.0, e.TotalBytesToReceive / 1048576.0);
                    Progresso(pct);
                    MostrarSemLog(texto);

                    // no log, só uma linha a cada 10 %
                    int faixa = pct / 10;
                    if (faixa != faixaLogada) { faixaLogada = faixa; Programa.Log(texto); }
                };
                web.DownloadFileCompleted += delegate(object s, System.ComponentModel.AsyncCompletedEventArgs e)
                {
                    erro = e.Error;
                    fim.Set();
                };

                web.DownloadFileAsync(new Uri(url), destino);
                fim.WaitOne();
                if (erro != null) throw erro;
            }
        }

        /// <summary>
        /// Produces the digest as 64 uppercase hex characters with BitConverter's dashes removed.
        /// </summary>
        static string Hash(string caminho)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(caminho))
            {
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
            }
        }

        // extrai ao lado, troca a pasta velha pela nova e grava a versão
        static void Instalar(string zip, string versao)
        {
            string novo = DirApp + ".novo";
            string velho = DirApp + ".velho";
            // Clears leftovers from an earlier interrupted run so the extraction and moves below
            // start from empty paths.
            if (Directory.Exists(novo)) Directory.Delete(novo, true);
            if (Directory.Exists(velho)) Directory.Delete(velho, true);
            Directory.CreateDirectory(Raiz);

            ZipFile.ExtractToDirectory(zip, novo);

            // zip com uma pasta só dentro: sobe o conteúdo dela um nível
            string[] itens = Directory.GetFileSystemEntries(novo);
            // If the zip holds a single top-level folder, its contents are lifted into app.novo.
            // The folder is first moved to a sibling .mv path because it cannot be moved onto its
            // own parent.
            if (itens.Length == 1 && Directory.Exists(itens[0]))
            {
                string mv = novo + ".mv";
                if (Directory.Exists(mv)) Directory.Delete(mv, true);
                Directory.Move(itens[0], mv);
                Directory.Delete(novo, true);
                Directory.Move(mv, novo);
            }

            // The old folder is renamed aside before the new one moves in. If that move fails, the
            // old folder is put back and the exception is rethrown.
            if (Directory.Exists(DirApp)) Directory.Move(DirApp, velho);
            try { Directory.Move(novo, DirApp); }
            catch { if (Directory.Exists(velho)) Directory.Move(velho, DirApp); throw; } // devolve a velha
            if (Directory.Exists(velho))
            {
                // Deleting the old copy is best effort; anything left behind is removed at the
                // start of the next install.
                try { Directory.Delete(velho, true); } catch { }
            }

            // The version is written last, so an interrupted install keeps the old version
            // recorded and the next run tries again.
            File.WriteAllText(ArqVersao, versao);
        }

        /// <summary>
        /// The game starts with its own folder as working directory, and the launcher closes only
        /// if the start succeeded.
        /// </summary>
        void Abrir()
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(Executavel);
                info.WorkingDirectory = DirApp;
                info.UseShellExecute = true;
                Process.Start(info);
            }
            catch (Exception e)
            {
                Falhar("O STFU foi baixado, mas não abriu.\n\n" + e.Message);
                return;
            }
            Fechar();
        }

        void Falhar(string texto)
        {
            // This re-enters itself on the UI thread. The message box blocks until it is
            // dismissed, and closing the form then ends the application.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Falhar), texto); return; }
            MessageBox.Show(this, texto, "STFU", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    // versao.json: { "versao": "...", "arquivo": "...", "sha256": "..." }
    class Manifesto
    {
        public string Versao;
        public string Arquivo;
        public string Sha256;

        public static Manifesto Buscar(string url)
        {
            string json;
            using (WebClient web = new WebClient())
            {
                web.Headers.Add("Cache-Control", "no-cache");
                web.Encoding = Encoding.UTF8;
                // The tick-based query value makes each request URL unique, which along with the
                // no-cache header avoids a stale cached manifest.
                json = web.DownloadString(url + "?t=" + DateTime.UtcNow.Ticks);
            }

            Manifesto m = new Manifesto();
            m.Versao = Campo(json, "versao");
            m.Arquivo = Campo(json, "arquivo");
            m.Sha256 = Campo(json, "sha256");
            // versao and arquivo are required and sha256 is optional.
            if (string.IsNullOrEmpty(m.Versao) || string.IsNullOrEmpty(m.Arquivo))
                throw new Exception("O servidor respondeu algo que não é um manifesto de versão.");
            return m;
        }

        static string Campo(string json, string nome)
        {
            // Takes the first "nome": "value" pair, where the value runs to the next double quote,
            // and returns null when no such pair exists.
            Match r = Regex.Match(json, "\"" + nome + "\"\\s*:\\s*\"([^\"]*)\"");
            return r.Success ? r.Groups[1].Value : null;
        }
    }
}
