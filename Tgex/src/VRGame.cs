using Microsoft.Xna.Framework;

namespace Tgex
{
    /// <summary>
    /// Base of a desktop VR game: owns the graphics device manager and the head-coupled camera,
    /// and draws the scene that the game supplies.
    /// </summary>
    public abstract class VRGame : Game
    {
        protected GraphicsDeviceManager m_graphics;
        protected VRCamera m_camera;

        public VRGame()
        {
            m_graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            m_camera = new VRCamera();
        }

        protected override void Draw(GameTime gameTime)
        {
            DrawScene(gameTime);
            base.Draw(gameTime);
        }

        public abstract void DrawScene(GameTime gameTime);
    }
}
