using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LavanderiaPOS.UI.Controls
{
    /// <summary>Íconos de línea para las tarjetas del menú de Configuración.</summary>
    public static class MenuIconos
    {
        public static void Dibujar(Graphics g, string clave, RectangleF r, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Coordenadas en fracciones del cuadro: P(0.5f, 0.5f) es el centro.
            PointF P(float x, float y) => new PointF(r.X + x * r.Width, r.Y + y * r.Height);
            RectangleF R(float x, float y, float w, float h) => new RectangleF(r.X + x * r.Width, r.Y + y * r.Height, w * r.Width, h * r.Height);
            using (var pen = new Pen(color, r.Width / 14) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                switch (clave)
                {
                    case "config": // engrane
                        g.DrawEllipse(pen, R(0.3f, 0.3f, 0.4f, 0.4f));
                        for (int i = 0; i < 8; i++)
                        {
                            float cos = (float)Math.Cos(i * Math.PI / 4), sin = (float)Math.Sin(i * Math.PI / 4);
                            g.DrawLine(pen, P(0.5f + 0.2f * cos, 0.5f + 0.2f * sin), P(0.5f + 0.4f * cos, 0.5f + 0.4f * sin));
                        }
                        break;
                    case "dinero": // billete
                        g.DrawRectangle(pen, r.X + 0.08f * r.Width, r.Y + 0.25f * r.Height, 0.84f * r.Width, 0.5f * r.Height);
                        g.DrawEllipse(pen, R(0.4f, 0.38f, 0.2f, 0.24f));
                        break;
                    case "entregar": // paquete
                        g.DrawRectangle(pen, r.X + 0.15f * r.Width, r.Y + 0.3f * r.Height, 0.7f * r.Width, 0.55f * r.Height);
                        g.DrawLines(pen, new[] { P(0.15f, 0.3f), P(0.3f, 0.12f), P(0.7f, 0.12f), P(0.85f, 0.3f) });
                        g.DrawLine(pen, P(0.5f, 0.12f), P(0.5f, 0.5f));
                        break;
                    case "seguridad": // candado
                        g.DrawRectangle(pen, r.X + 0.2f * r.Width, r.Y + 0.45f * r.Height, 0.6f * r.Width, 0.45f * r.Height);
                        g.DrawArc(pen, R(0.3f, 0.12f, 0.4f, 0.5f), 180, 180);
                        g.DrawLine(pen, P(0.5f, 0.62f), P(0.5f, 0.74f));
                        break;
                    case "inventario": // cajas apiladas
                        g.DrawRectangle(pen, r.X + 0.1f * r.Width, r.Y + 0.55f * r.Height, 0.38f * r.Width, 0.33f * r.Height);
                        g.DrawRectangle(pen, r.X + 0.52f * r.Width, r.Y + 0.55f * r.Height, 0.38f * r.Width, 0.33f * r.Height);
                        g.DrawRectangle(pen, r.X + 0.31f * r.Width, r.Y + 0.15f * r.Height, 0.38f * r.Width, 0.33f * r.Height);
                        break;
                    case "clientes": // persona
                        g.DrawEllipse(pen, R(0.35f, 0.12f, 0.3f, 0.3f));
                        g.DrawArc(pen, R(0.18f, 0.5f, 0.64f, 0.7f), 180, 180);
                        break;
                    case "pendientes": // reloj
                        g.DrawEllipse(pen, R(0.12f, 0.12f, 0.76f, 0.76f));
                        g.DrawLines(pen, new[] { P(0.5f, 0.28f), P(0.5f, 0.5f), P(0.66f, 0.6f) });
                        break;
                    case "maquila": // flechas de ida y vuelta
                        g.DrawLines(pen, new[] { P(0.15f, 0.35f), P(0.85f, 0.35f), P(0.7f, 0.2f) });
                        g.DrawLines(pen, new[] { P(0.85f, 0.65f), P(0.15f, 0.65f), P(0.3f, 0.8f) });
                        break;
                    case "reportes": // gráfica de barras
                        g.DrawLines(pen, new[] { P(0.12f, 0.12f), P(0.12f, 0.88f), P(0.88f, 0.88f) });
                        g.DrawLine(pen, P(0.3f, 0.75f), P(0.3f, 0.55f));
                        g.DrawLine(pen, P(0.5f, 0.75f), P(0.5f, 0.3f));
                        g.DrawLine(pen, P(0.7f, 0.75f), P(0.7f, 0.45f));
                        break;
                    case "actualizar": // flecha circular
                        g.DrawArc(pen, R(0.18f, 0.18f, 0.64f, 0.64f), -60, 300);
                        g.DrawLines(pen, new[] { P(0.66f, 0.1f), P(0.68f, 0.24f), P(0.54f, 0.27f) });
                        break;
                }
            }
        }
    }
}
