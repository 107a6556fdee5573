#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using Seldario;
using Tgex;
#endregion

namespace VRDesktopDemo
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class VRDesktop : VRGame
    {
        private Model model;
        private Matrix[] modelTransforms;
        private Matrix modelTransform = Matrix.Identity;

        public VRDesktop()
            : base()
        {
            // void
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            TrackerManager.Instance.Initialize();
            base.Initialize();
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            model = Content.Load<Model>("coordinate");
            modelTransforms = new Matrix[model.Bones.Count];
            TrackerManager.Instance.StartTracking();
        }
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // Allows the game to exit
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed ||
                Keyboard.GetState().IsKeyDown(Keys.Escape))
            {
                TrackerManager.Instance.StopTracking();

                this.Exit();
            }

            TrackerManager.Instance.Update();
            modelTransform = TrackerManager.Instance.GetProxyTransform(1);
            m_camera.EyePosition = TrackerManager.Instance.GetProxyTransform(0).Translation;

            // Send update to VRGame
            base.Update(gameTime);
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        public override void DrawScene(GameTime gameTime)
        {
            this.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.MidnightBlue, 1.0f, 0);

            model.CopyAbsoluteBoneTransformsTo(modelTransforms);

            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (Effect effect in mesh.Effects)
                {
                    BasicEffect basicEffect = (BasicEffect)effect;
                    basicEffect.EnableDefaultLighting();
                    basicEffect.World = modelTransforms[mesh.ParentBone.Index] * Matrix.CreateScale(0.01f) * modelTransform;
                    basicEffect.View = this.m_camera.ViewMatrix;
                    basicEffect.Projection = this.m_camera.ProjectionMatrix;
                }
                mesh.Draw();
            }
        }
    }

#if WINDOWS || XBOX
    static class Program
    {
        static void Main(string[] args)
        {
            using (VRDesktop game = new VRDesktop())
            {
                game.Run();
            }
        }
    }
#endif
}
