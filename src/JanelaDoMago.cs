/*
 * A borderless WPF window that walks the user through installing or uninstalling the app, one
 * screen at a time, on a fixed central grid cell. Screens are built in code by the Tela* methods
 * and swapped by Mostrar, which fades in the new one and removes the old one once it has faded
 * out. Lookup, install and uninstall run on background threads. Those threads post every UI change
 * back through NaTela and never touch controls directly. Shared state (pasta, manifesto,
 * cancelado, trabalhando) passes between the UI thread and those workers, and the progress
 * controls exist only after TelaProgresso has built them. The constructor picks the first screen
 * from the uninstall flag, and the Loaded handler starts either the version lookup or, in
 * automatic mode, the uninstall.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace MagoInstalador
{
    class JanelaDoMago : Window
    {
        // Paleta
        static readonly Color FUNDO = Color.FromRgb(0x0B, 0x0B, 0x0C);
        /// <summary>
        /// Each colour field is read only when a brush is built. Every control therefore gets its
        /// own SolidColorBrush rather than sharing one.
        /// </summary>
        static readonly Color BORDA = Color.FromRgb(0x2A, 0x24, 0x18);
        static readonly Color OURO = Color.FromRgb(0xD4, 0xAF, 0x37);
        static readonly Color OURO_CLARO = Color.FromRgb(0xF4, 0xD3, 0x6E);
        static readonly Color TEXTO = Color.FromRgb(0xED, 0xE6, 0xD6);
        static readonly Color APAGADO = Color.FromRgb(0x8A, 0x81, 0x70);
        static readonly Color ESCURO_OURO = Color.FromRgb(0x1A, 0x14, 0x05);

        static readonly FontFamily FONTE = new FontFamily("Segoe UI Variable Display, Segoe UI");
        static readonly FontFamily ICONES = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

        /// <summary>
        /// Fixed at construction. It selects the first screen, the footer's starting text and what
        /// the Loaded handler starts.
        /// </summary>
        readonly bool modoDesinstalar;
        /// <summary>
        /// Install or uninstall target. TrocarPasta can replace it before installing. Instalar and
        /// Desinstalar copy it to a local before starting their thread, so later changes don't
        /// reach work that is already running.
        /// </summary>
        string pasta;
        /// <summary>
        /// Null until a lookup succeeds, either in BuscarVersao or on the install thread itself.
        /// </summary>
        Manifesto manifesto;
        /// <summary>
        /// Set by the Closing handler on the UI thread and polled through the cancel callback on
        /// the install thread, so it is volatile to make the write visible there.
        /// </summary>
        volatile bool cancelado;
        /// <summary>
        /// True while install or uninstall work runs. Its only effect is to keep Escape from
        /// closing the window; the title bar's close button still works.
        /// </summary>
        bool trabalhando;

        /// <summary>
        /// Row 1 of the root grid. Mostrar adds every screen here, so during a transition the old
        /// and new screens overlap in the same cell.
        /// </summary>
        readonly Grid palco;
        FrameworkElement telaAtual;
        TextBlock rodapeEsquerda;
        TextBlock textoDaPasta;
        /// <summary>
        /// These progress controls are reassigned each time TelaProgresso runs. Progresso uses
        /// etapa being null to tell that no progress screen has been built yet.
        /// </summary>
        TextBlock etapa;
        TextBlock porcento;
        TextBlock erroTexto;
        TextBlock prontoTitulo, prontoSub;
        Border trilho, preenchimento;
        /// <summary>
        /// The button Enter activates. Each screen that has one sets it, and TelaProgresso sets it
        /// to null.
        /// </summary>
        Border botaoPrincipal;
        /// <summary>
        /// Set only by the checkbox on the uninstall screen. Desinstalar copies it before starting
        /// its thread.
        /// </summary>
        bool apagarDados;

        public JanelaDoMago(bool desinstalar, string pasta)
        {
            // Created first because it is readonly and is added to the root grid below.
            palco = new Grid();
            modoDesinstalar = desinstalar;
            this.pasta = pasta;
            Title = desinstalar ? "Desinstalar o Mago Plus" : "Instalar o Mago Plus";
            Width = 720;
            Height = 440;
            // No system chrome plus a transparent background lets the rounded card and its shadow
            // form the visible window. The 12-pixel card margin leaves room for the shadow to
            // show.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            ResizeMode = ResizeMode.NoResize;
            Background = Brushes.Transparent;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = FONTE;
            Icon = Logo();
            UseLayoutRounding = true;
            // Display formatting mode, together with layout rounding, snaps text to whole pixels
            // on the dark background.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            var cartao = new Border
            {
                Background = new SolidColorBrush(FUNDO),
                BorderBrush = new SolidColorBrush(BORDA),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(12),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 18, ShadowDepth = 0, Opacity = 0.55, Color = Colors.Black
                }
            };

            // Three rows: a 40-pixel strip for the title-bar buttons, the stage taking the
            // remaining height, and a 44-pixel footer. The clip keeps the glow and sliding screens
            // inside the card.
            var raiz = new Grid { ClipToBounds = true };
            raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });

            // brilho suave de fundo
            var brilho = new Ellipse
            {
                Width = 520, Height = 360,
                Fill = new RadialGradientBrush(Color.FromArgb(0x26, 0xD4, 0xAF, 0x37), Color.FromArgb(0x00, 0xD4, 0xAF, 0x37)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -40, 0, 0),
                IsHitTestVisible = false
            };
            // The glow spans all three rows behind everything and ignores hit testing, so it never
            // takes clicks meant for the controls above it.
            Grid.SetRowSpan(brilho, 3);
            raiz.Children.Add(brilho);

            raiz.Children.Add(BarraDeTitulo());

            Grid.SetRow(palco, 1);
            raiz.Children.Add(palco);

            // The footer must exist before the first screen is built, because TelaDesinstalar
            // writes into rodapeEsquerda.
            var rodape = Rodape();
            Grid.SetRow(rodape, 2);
            raiz.Children.Add(rodape);

            cartao.Child = raiz;
            Content = cartao;

            // arrastar pela janela e atalhos de teclado
            MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } } };
            KeyDown += (s, e) =>
            {
                // Escape closes the window only while no work is running.
                if (e.Key == Key.Escape && !trabalhando) Close();
                // Enter reuses the same path as a mouse click through Clicar, so a disabled button
                // or a missing action does nothing.
                if (e.Key == Key.Return && botaoPrincipal != null && telaAtual != null && telaAtual.IsVisible) Clicar(botaoPrincipal);
            };
            // Closing only raises the flag; a running install sees it through its cancel callback.
            Closing += (s, e) => { cancelado = true; };

            // The first screen is added while the window is still fully transparent, and Loaded
            // then fades the whole window in over 220 ms.
            Mostrar(modoDesinstalar ? TelaDesinstalar() : TelaBoasVindas());
            Opacity = 0;
            Loaded += (s, e) =>
            {
                BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
                // In install mode the manifest lookup starts as soon as the window shows. In
                // automatic uninstall mode the work starts without waiting for a click.
                if (!modoDesinstalar) BuscarVersao();
                else if (Programa.Automatico) Desinstalar();
            };
        }

        // ---------------- peças ----------------

        static BitmapImage Logo()
        {
            // Each call reads the embedded "mago.png" resource again, so the window icon and every
            // logo image get separate bitmaps.
            var img = new BitmapImage();
            using (Stream recurso = Assembly.GetExecutingAssembly().GetManifestResourceStream("mago.png"))
            {
                // Copying into a MemoryStream and using OnLoad decodes the whole image at EndInit,
                // so the resource stream can be disposed at the end of the using block.
                var memoria = new MemoryStream();
                recurso.CopyTo(memoria);
                memoria.Position = 0;
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = memoria;
                img.EndInit();
            }
            // Freezing makes the bitmap immutable and usable from any thread.
            img.Freeze();
            return img;
        }

        static Image ImagemDoLogo(double lado)
        {
            var img = new Image
            {
                Source = Logo(), Width = lado, Height = lado,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // HighQuality scaling keeps the logo smooth when it is drawn at 44, 76 or 92 pixels.
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            return img;
        }

        static TextBlock Texto(string s, double tamanho, Color cor, FontWeight peso)
        {
            // Centered, wrapping text shared by the headings and messages of the finished, error
            // and uninstall screens.
            return new TextBlock
            {
                Text = s, FontSize = tamanho, Foreground = new SolidColorBrush(cor),
                FontWeight = peso, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap
            };
        }

        // Fechar/minimizar no canto
        UIElement BarraDeTitulo()
        {
            var barra = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 4, 6, 0)
            };
            // The minimize and close buttons differ only in glyph, tooltip, action and whether
            // hover turns the box red.
            barra.Children.Add(BotaoDaBarra("\uE921", "Minimizar", () => WindowState = WindowState.Minimized, false));
            barra.Children.Add(BotaoDaBarra("\uE8BB", "Fechar", () => Close(), true));
            return barra;
        }

        UIElement BotaoDaBarra(string glifo, string dica, Action acao, bool fechar)
        {
            var caixa = new Border
            {
                Width = 40, Height = 30, CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = dica
            };
            var icone = new TextBlock
            {
                Text = glifo, FontFamily = ICONES, FontSize = 11,
                Foreground = new SolidColorBrush(APAGADO),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            caixa.Child = icone;
            caixa.MouseEnter += (s, e) =>
            {
                // Hover paints a new brush each time, and leaving restores the transparent
                // background and the dim icon colour.
                caixa.Background = new SolidColorBrush(fechar ? Color.FromRgb(0xC4, 0x2B, 0x1C) : Color.FromRgb(0x1E, 0x1A, 0x12));
                icone.Foreground = new SolidColorBrush(TEXTO);
            };
            caixa.MouseLeave += (s, e) => { caixa.Background = Brushes.Transparent; icone.Foreground = new SolidColorBrush(APAGADO); };
            // Marking mouse-down handled keeps the window's DragMove handler from starting a drag.
            // The action runs on mouse-up.
            caixa.MouseLeftButtonDown += (s, e) => e.Handled = true;
            caixa.MouseLeftButtonUp += (s, e) => acao();
            return caixa;
        }

        UIElement Rodape()
        {
            var g = new Grid { Margin = new Thickness(20, 0, 20, 0) };
            // In install mode this footer shows the lookup status until BuscarVersao replaces it.
            // In uninstall mode TelaDesinstalar fills it with the target folder.
            rodapeEsquerda = new TextBlock
            {
                FontSize = 12, Foreground = new SolidColorBrush(APAGADO),
                VerticalAlignment = VerticalAlignment.Center,
                Text = modoDesinstalar ? "" : "Buscando a versão mais nova…"
            };
            g.Children.Add(rodapeEsquerda);

            var escudo = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            escudo.Children.Add(new TextBlock
            {
                Text = "\uEA18", FontFamily = ICONES, FontSize = 12,
                Foreground = new SolidColorBrush(APAGADO), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 1, 6, 0)
            });
            escudo.Children.Add(new TextBlock
            {
                Text = "Sem senha de administrador", FontSize = 12,
                Foreground = new SolidColorBrush(APAGADO), VerticalAlignment = VerticalAlignment.Center
            });
            g.Children.Add(escudo);
            return g;
        }

        /// <summary>
        /// The primary style is a gradient fill with larger, bold text. The secondary style is
        /// transparent, with text that lightens on hover.
        /// </summary>
        Border Botao(string rotulo, bool principal, Action acao)
        {
            var texto = new TextBlock
            {
                Text = rotulo, FontSize = principal ? 15 : 13,
                FontWeight = principal ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = new SolidColorBrush(principal ? ESCURO_OURO : APAGADO),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            // The resting brush is kept so MouseLeave can restore it after hover replaces the
            // background with a solid colour.
            Brush normal = principal
                ? (Brush)new LinearGradientBrush(OURO_CLARO, OURO, 90)
                : Brushes.Transparent;
            var caixa = new Border
            {
                Child = texto,
                Background = normal,
                CornerRadius = new CornerRadius(10),
                Padding = principal ? new Thickness(44, 12, 44, 12) : new Thickness(14, 6, 14, 6),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = Cursors.Hand,
                Tag = acao,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1, 1)
            };
            caixa.MouseEnter += (s, e) =>
            {
                if (principal) caixa.Background = new SolidColorBrush(OURO_CLARO);
                else texto.Foreground = new SolidColorBrush(TEXTO);
            };
            caixa.MouseLeave += (s, e) =>
            {
                caixa.Background = normal;
                if (!principal) texto.Foreground = new SolidColorBrush(APAGADO);
                // Leaving the button also resets its scale, so a press that is dragged off the
                // button doesn't stay shrunk.
                Escala(caixa, 1);
            };
            // Press shrinks the button to 97%. Release restores it and runs the action, so the
            // action fires on mouse-up over the button.
            caixa.MouseLeftButtonDown += (s, e) => { e.Handled = true; Escala(caixa, 0.97); };
            caixa.MouseLeftButtonUp += (s, e) => { Escala(caixa, 1); Clicar(caixa); };
            return caixa;
        }

        static void Escala(Border b, double v)
        {
            // Assumes the border was built by Botao, whose RenderTransform is a ScaleTransform.
            var s = (ScaleTransform)b.RenderTransform;
            // The animation has only a To value, so it starts from the current scale. A release in
            // mid-press smoothly reverses from wherever the shrink had reached.
            var anim = new DoubleAnimation(v, TimeSpan.FromMilliseconds(90));
            s.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            s.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }

        void Clicar(Border b)
        {
            var acao = b.Tag as Action;
            // Both mouse and keyboard activation go through this check, so a disabled button or
            // one without an Action in Tag does nothing.
            if (acao != null && b.IsEnabled) acao();
        }

        TextBlock Link(string s, Action acao)
        {
            var l = new TextBlock
            {
                Text = s, FontSize = 12,
                Foreground = new SolidColorBrush(OURO),
                Cursor = Cursors.Hand
            };
            l.MouseEnter += (o, e) => l.TextDecorations = TextDecorations.Underline;
            l.MouseLeave += (o, e) => l.TextDecorations = null;
            // Handled on mouse-down so the window doesn't start a drag. The action fires on
            // mouse-up.
            l.MouseLeftButtonDown += (o, e) => e.Handled = true;
            l.MouseLeftButtonUp += (o, e) => acao();
            return l;
        }

        // Troca de tela com um fade e um leve deslize.
        void Mostrar(FrameworkElement tela)
        {
            // The new screen becomes current before any animation runs, so Enter handling and
            // later calls already see it.
            var antiga = telaAtual;
            telaAtual = tela;
            tela.Opacity = 0;
            // The screen starts 10 pixels low and fully transparent, then slides up and fades in
            // over 260 ms with an ease-out curve.
            tela.RenderTransform = new TranslateTransform(0, 10);
            palco.Children.Add(tela);

            var dur = TimeSpan.FromMilliseconds(260);
            var suave = new CubicEase { EasingMode = EasingMode.EaseOut };
            tela.BeginAnimation(OpacityProperty, new DoubleAnimation(1, dur) { EasingFunction = suave });
            tela.RenderTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, dur) { EasingFunction = suave });

            if (antiga != null)
            {
                // The old screen fades out faster, in 140 ms, and is removed from the stage only
                // when its fade completes. Until then both screens are in the grid.
                var sair = new DoubleAnimation(0, TimeSpan.FromMilliseconds(140));
                sair.Completed += (s, e) => palco.Children.Remove(antiga);
                antiga.BeginAnimation(OpacityProperty, sair);
            }
        }

        FrameworkElement TelaBoasVindas()
        {
            var p = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -16, 0, 0) };
            p.Children.Add(ImagemDoLogo(92));

            var titulo = new TextBlock
            {
                FontSize = 30, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 0)
            };
            titulo.Inlines.Add(new Run("Mago ") { Foreground = new SolidColorBrush(TEXTO) });
            titulo.Inlines.Add(new Run("dos Canais") { Foreground = new SolidColorBrush(OURO) });
            p.Children.Add(titulo);

            var sub = Texto("Filmes, séries, canais, músicas e muito mais — agora no seu PC", 14, APAGADO, FontWeights.Normal);
            sub.Margin = new Thickness(0, 6, 0, 26);
            p.Children.Add(sub);

            // The welcome screen's Enter target is the install button.
            botaoPrincipal = Botao("Instalar", true, Instalar);
            p.Children.Add(botaoPrincipal);

            // Onde vai instalar + como trocar
            var linha = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0)
            };
            textoDaPasta = new TextBlock
            {
                FontSize = 12, Foreground = new SolidColorBrush(APAGADO),
                MaxWidth = 470, TextTrimming = TextTrimming.CharacterEllipsis
            };
            linha.Children.Add(textoDaPasta);
            linha.Children.Add(new TextBlock
            {
                Text = "  ·  ", FontSize = 12, Foreground = new SolidColorBrush(APAGADO)
            });
            linha.Children.Add(Link("trocar pasta", TrocarPasta));
            p.Children.Add(linha);
            // Called after the text block exists. AtualizarTextoDaPasta skips the update when
            // textoDaPasta is still null.
            AtualizarTextoDaPasta();
            return p;
        }

        void AtualizarTextoDaPasta()
        {
            if (textoDaPasta != null) textoDaPasta.Text = "Instala em " + pasta;
        }

        void TrocarPasta()
        {
            using (var escolha = new System.Windows.Forms.FolderBrowserDialog())
            {
                escolha.Description = "Onde instalar o Mago Plus";
                // If the current target doesn't exist yet, the dialog opens at its parent instead.
                escolha.SelectedPath = Directory.Exists(pasta) ? pasta : System.IO.Path.GetDirectoryName(pasta);
                escolha.ShowNewFolderButton = true;
                if (escolha.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                string escolhida = escolha.SelectedPath;
                // se pegou uma pasta que não é a do Mago, usa uma dentro dela
                if (!string.Equals(System.IO.Path.GetFileName(escolhida), Programa.NOME, StringComparison.OrdinalIgnoreCase))
                    escolhida = System.IO.Path.Combine(escolhida, Programa.NOME);
                pasta = escolhida;
                // Cancelling the dialog returns earlier and leaves both pasta and the label
                // unchanged.
                AtualizarTextoDaPasta();
            }
        }

        FrameworkElement TelaProgresso()
        {
            var p = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(90, -10, 90, 0) };
            // This screen has no main button, so Enter does nothing while the work runs.
            botaoPrincipal = null;

            var cabeca = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
            var icone = ImagemDoLogo(44);
            icone.Margin = new Thickness(0, 0, 14, 0);
            cabeca.Children.Add(icone);
            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textos.Children.Add(new TextBlock { Text = "Preparando a magia…", FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(TEXTO) });
            // The version line stays empty when no manifest has been fetched yet, which happens
            // when Instalar starts before the lookup finishes.
            textos.Children.Add(new TextBlock { Text = manifesto == null ? "" : "Versão " + manifesto.Versao, FontSize = 12, Foreground = new SolidColorBrush(APAGADO) });
            cabeca.Children.Add(textos);
            p.Children.Add(cabeca);

            // barra de ouro (animada pelo código)
            trilho = new Border { Height = 5, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(BORDA) };
            // Fills left to right from width 0 over the track in the same grid cell. Progresso
            // animates its width as a fraction of the track's measured width.
            preenchimento = new Border
            {
                Height = 5, CornerRadius = new CornerRadius(3),
                Background = new LinearGradientBrush(OURO, OURO_CLARO, 0),
                HorizontalAlignment = HorizontalAlignment.Left, Width = 0
            };
            var barra = new Grid();
            barra.Children.Add(trilho);
            barra.Children.Add(preenchimento);
            p.Children.Add(barra);

            var rodapeLinha = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            etapa = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(APAGADO), Text = "Começando" };
            porcento = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(OURO), HorizontalAlignment = HorizontalAlignment.Right, Text = "0%" };
            rodapeLinha.Children.Add(etapa);
            rodapeLinha.Children.Add(porcento);
            p.Children.Add(rodapeLinha);

            return p;
        }

        /// <summary>
        /// A success screen shared by install and uninstall, with its own title, text, button label
        /// and action.
        /// </summary>
        FrameworkElement TelaPronto(string titulo, string sub, string rotulo, Action acao)
        {
            var p = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -10, 0, 0) };

            // marca de verificado
            var verificado = new Border
            {
                Width = 64, Height = 64, CornerRadius = new CornerRadius(32),
                BorderBrush = new SolidColorBrush(OURO), BorderThickness = new Thickness(1.5),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            verificado.Child = new TextBlock
            {
                Text = "\uE73E", FontFamily = ICONES, FontSize = 26,
                Foreground = new SolidColorBrush(OURO),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            p.Children.Add(verificado);

            prontoTitulo = Texto(titulo, 24, TEXTO, FontWeights.SemiBold);
            prontoTitulo.Margin = new Thickness(0, 16, 0, 4);
            p.Children.Add(prontoTitulo);
            prontoSub = Texto(sub, 13, APAGADO, FontWeights.Normal);
            prontoSub.Margin = new Thickness(0, 0, 0, 24);
            p.Children.Add(prontoSub);

            // The finished screen's button becomes the Enter target.
            botaoPrincipal = Botao(rotulo, true, acao);
            p.Children.Add(botaoPrincipal);

            // entrada da marca com leve volta
            verificado.RenderTransformOrigin = new Point(0.5, 0.5);
            var zoom = new ScaleTransform(0.6, 0.6);
            verificado.RenderTransform = zoom;
            // BackEase with amplitude 0.5 overshoots a little past full size before settling,
            // giving the checkmark a bounce as it grows from 60% to 100% over 420 ms.
            var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 };
            var dur = TimeSpan.FromMilliseconds(420);
            zoom.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, dur) { EasingFunction = ease });
            zoom.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, dur) { EasingFunction = ease });

            return p;
        }

        /// <summary>
        /// Error screen whose button carries a retry action that the caller chooses, such as
        /// returning to a screen or running the work again.
        /// </summary>
        FrameworkElement TelaErro(string msg, string rotulo, Action acao)
        {
            var p = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(80, -10, 80, 0) };
            p.Children.Add(new TextBlock
            {
                Text = "\uE7BA", FontFamily = ICONES, FontSize = 30,
                Foreground = new SolidColorBrush(OURO), HorizontalAlignment = HorizontalAlignment.Center
            });
            var titulo = Texto("Não deu certo desta vez", 22, TEXTO, FontWeights.SemiBold);
            titulo.Margin = new Thickness(0, 14, 0, 6);
            p.Children.Add(titulo);
            erroTexto = Texto(msg, 13, APAGADO, FontWeights.Normal);
            erroTexto.Margin = new Thickness(0, 0, 0, 24);
            p.Children.Add(erroTexto);
            botaoPrincipal = Botao(rotulo, true, acao);
            p.Children.Add(botaoPrincipal);
            return p;
        }

        FrameworkElement TelaDesinstalar()
        {
            var p = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -10, 0, 0) };
            p.Children.Add(ImagemDoLogo(76));
            var titulo = Texto("Desinstalar o Mago Plus?", 24, TEXTO, FontWeights.SemiBold);
            titulo.Margin = new Thickness(0, 16, 0, 6);
            p.Children.Add(titulo);
            var sub = Texto("O app sai do PC. Seu login, perfis e downloads ficam guardados — se voltar, está tudo lá.", 13, APAGADO, FontWeights.Normal);
            sub.MaxWidth = 470;
            sub.Margin = new Thickness(0, 0, 0, 18);
            p.Children.Add(sub);

            // The checkbox reports every toggle straight into apagarDados, which Desinstalar reads
            // when it starts.
            p.Children.Add(CaixaDeMarcar("Apagar também meus dados (login, perfis e downloads)", v => apagarDados = v));

            botaoPrincipal = Botao("Desinstalar", true, Desinstalar);
            botaoPrincipal.Margin = new Thickness(0, 22, 0, 4);
            p.Children.Add(botaoPrincipal);
            // The secondary Cancelar button only closes the window. The Enter target stays the
            // Desinstalar button.
            p.Children.Add(Botao("Cancelar", false, () => Close()));

            // Depends on the footer having been built first, which the constructor does before the
            // first call here.
            rodapeEsquerda.Text = pasta;
            return p;
        }

        UIElement CaixaDeMarcar(string rotulo, Action<bool> mudou)
        {
            var linha = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Cursor = Cursors.Hand, Background = Brushes.Transparent };
            var caixa = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(5),
                BorderBrush = new SolidColorBrush(APAGADO), BorderThickness = new Thickness(1.5),
                Margin = new Thickness(0, 0, 10, 0)
            };
            var marca = new TextBlock
            {
                Text = "\uE73E", FontFamily = ICONES, FontSize = 11,
                Foreground = new SolidColorBrush(ESCURO_OURO),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Hidden
            };
            caixa.Child = marca;
            linha.Children.Add(caixa);
            linha.Children.Add(new TextBlock { Text = rotulo, FontSize = 13, Foreground = new SolidColorBrush(TEXTO), VerticalAlignment = VerticalAlignment.Center });
            // The checked state lives only in this closure and starts unchecked each time the
            // control is built.
            bool v = false;
            linha.MouseLeftButtonDown += (o, e) => e.Handled = true;
            linha.MouseLeftButtonUp += (o, e) =>
            {
                // Every click flips the state, restyles the box and reports the new value through
                // the callback.
                v = !v;
                caixa.Background = v ? new SolidColorBrush(OURO) : Brushes.Transparent;
                caixa.BorderBrush = new SolidColorBrush(v ? OURO : APAGADO);
                marca.Visibility = v ? Visibility.Visible : Visibility.Hidden;
                mudou(v);
            };
            return linha;
        }

        // ---------------- o que faz de verdade ----------------

        void NaTela(Action a) { Dispatcher.BeginInvoke(a); }

        /// <summary>
        /// The lookup runs on a background thread so the window stays responsive. Both outcomes
        /// post their footer text back to the UI thread.
        /// </summary>
        void BuscarVersao()
        {
            new Thread(() =>
            {
                try
                {
                    Manifesto m = Manifesto.DoSite();
                    NaTela(() =>
                    {
                        manifesto = m;
                        // The manifest is stored on the UI thread here. The footer shows its
                        // version and the download size rounded by Mb.
                        rodapeEsquerda.Text = "Versão " + m.Versao + "  ·  " + Mb(m.TotalGz) + " pra baixar";
                        // In automatic mode install starts right after the lookup, whether or not
                        // it succeeded. Instalar then retries the lookup itself when manifesto is
                        // still null.
                        if (Programa.Automatico) Instalar();
                    });
                }
                catch (Exception e)
                {
                    Registro.Log("versão do site: " + e.Message);
                    var web = e as WebException;
                    var resp = web == null ? null : web.Response as HttpWebResponse;
                    // Only an HTTP 404 response counts as "not published yet". Any other failure,
                    // including one with no response, shows the no-connection text.
                    bool naoExiste = resp != null && resp.StatusCode == HttpStatusCode.NotFound;
                    NaTela(() =>
                    {
                        rodapeEsquerda.Text = naoExiste ? "Versão para PC ainda não disponível" : "Sem conexão com o servidor do Mago";
                        if (Programa.Automatico) Instalar();
                    });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Rounds to the nearest mebibyte with a floor of 1. For example, 5,000,000 bytes is 4.77,
        /// shown as "5 MB", and 100 bytes rounds to 0 and is shown as "1 MB".
        /// </summary>
        static string Mb(long bytes) { return Math.Max(1, (int)Math.Round(bytes / 1048576.0)) + " MB"; }

        void Instalar()
        {
            // The open-app check runs before anything changes. Its retry only returns to the
            // welcome screen, so the user has to press Instalar again.
            if (Programa.AppAberto(pasta))
            {
                Mostrar(TelaErro("O Mago Plus está aberto. Feche o app e tente de novo.", "Tentar de novo",
                    () => Mostrar(TelaBoasVindas())));
                return;
            }
            trabalhando = true;
            Mostrar(TelaProgresso());
            // The folder is copied so the worker uses the value chosen when the click happened.
            string destino = pasta;
            new Thread(() =>
            {
                try
                {
                    // Reuses the manifest from BuscarVersao when it exists and fetches it here
                    // otherwise. A failed fetch leaves manifesto null, which the error branch
                    // below uses to pick its message.
                    Manifesto m = manifesto ?? Manifesto.DoSite();
                    manifesto = m;
                    // Starts below zero so the first report always reaches the UI.
                    double ultimo = -1;
                    Instalacao.Instalar(m, destino, (texto, fracao) =>
                    {
                        // Throttles UI posts to steps of at least 0.5%, except for the first
                        // report and any report at 1. For example, 0.503 after 0.5 is dropped,
                        // 0.506 is posted, and 1.0 is always shown.
                        if (fracao - ultimo < 0.005 && fracao < 1 && ultimo >= 0) return;
                        ultimo = fracao;
                        NaTela(() => Progresso(texto, fracao));
                    }, () => cancelado);
                    // Runs only if Instalacao.Instalar returns without throwing. It then clears
                    // the busy flag and shows the finished screen, whose button opens the app.
                    NaTela(() =>
                    {
                        trabalhando = false;
                        Mostrar(TelaPronto("Tudo pronto", "O atalho do Mago está na sua área de trabalho e no menu Iniciar",
                            "Abrir o Mago", AbrirOMago));
                    });
                }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    Registro.Log("instalar: " + e);
                    NaTela(() =>
                    {
                        trabalhando = false;
                        var web = e as WebException;
                        var resp = web == null ? null : web.Response as HttpWebResponse;
                        string msg;
                        // Message order: 404 before any manifest means the release isn't out yet;
                        // any other web failure before a manifest means the server couldn't be
                        // reached; a web failure after the manifest was known means the download
                        // dropped partway; anything else shows the exception message.
                        if (manifesto == null && resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                            msg = "A versão para PC ainda está sendo preparada. Tente de novo daqui a pouco.";
                        else if (manifesto == null && web != null)
                            msg = "Não deu pra falar com o servidor do Mago. Confira a internet e tente de novo.";
                        else if (web != null)
                            msg = "A conexão caiu no meio do caminho. Confira a internet e tente de novo — o que já desceu não baixa outra vez.";
                        else
                            msg = "Algo atrapalhou a instalação (" + e.Message + "). Tente de novo.";
                        // The retry runs the whole install again, including the open-app check.
                        Mostrar(TelaErro(msg, "Tentar de novo", Instalar));
                    });
                }
            }) { IsBackground = true }.Start();
        }

        void Progresso(string texto, double fracao)
        {
            // Returns early if no progress screen was ever built.
            if (etapa == null) return;
            etapa.Text = texto;
            // The percentage is floored, so 0.999 shows "99%" and only a fraction of 1 shows
            // "100%".
            porcento.Text = (int)Math.Floor(fracao * 100) + "%";
            // The fill width comes from the track's laid-out width. With a 540-pixel track and
            // fraction 0.3 it animates to 162 pixels over 180 ms, starting from the current width.
            double largura = Math.Max(0, trilho.ActualWidth * fracao);
            preenchimento.BeginAnimation(WidthProperty,
                new DoubleAnimation(largura, TimeSpan.FromMilliseconds(180)));
        }

        void AbrirOMago()
        {
            try
            {
                // Starts the app's executable inside the install folder, with that folder as
                // working directory.
                var p = new ProcessStartInfo(System.IO.Path.Combine(pasta, Programa.EXE_DO_APP));
                p.WorkingDirectory = pasta;
                Process.Start(p);
            }
            catch (Exception e) { Registro.Log("abrir: " + e.Message); }
            // The window closes whether or not the launch succeeded. A failure is only logged.
            Close();
        }

        void Desinstalar()
        {
            // Same open-app check as install, except the retry returns to the uninstall screen.
            if (Programa.AppAberto(pasta))
            {
                Mostrar(TelaErro("O Mago Plus está aberto. Feche o app e tente de novo.", "Tentar de novo", () => Mostrar(TelaDesinstalar())));
                return;
            }
            trabalhando = true;
            // The data choice and the folder are copied before the thread starts, so the worker
            // and the finished message use the values from the moment of the click.
            bool dados = apagarDados;
            string alvo = pasta;
            Mostrar(TelaProgresso());
            // Uninstall reports no real progress, so the bar is set to a fixed 30% while the work
            // runs. The layout runs first, so the track already has its width.
            UpdateLayout();
            Progresso("Tirando o Mago do PC", 0.3);
            new Thread(delegate ()
            {
                // The finished screen follows only if Desinstalar returns normally; otherwise the
                // error screen offers to try again.
                try
                {
                    Instalacao.Desinstalar(alvo, dados);
                }
                catch (Exception e)
                {
                    Registro.Log("desinstalar: " + e);
                    NaTela(() =>
                    {
                        trabalhando = false;
                        Mostrar(TelaErro("Algo atrapalhou a desinstalação (" + e.Message + "). Tente de novo.", "Tentar de novo", Desinstalar));
                    });
                    return;
                }
                // Runs only after Instalacao.Desinstalar returns. The finished text depends on
                // whether data removal was chosen.
                NaTela(() =>
                {
                    trabalhando = false;
                    Mostrar(TelaPronto("Mago desinstalado", dados ? "O app e seus dados saíram do PC" : "Seus dados ficaram guardados pra quando quiser voltar",
                        "Fechar", () => Close()));
                });
            }) { IsBackground = true }.Start();
        }
    }
}
