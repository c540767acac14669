using ShisenCS;
using Xunit;

// Board loads under Mono only as far as nothing touches the window, Tile or Board.Link.
public class BoardTests
{
    [Fact]
    public void ScoreFollowsTheDocCommentExample() {
        ShisenCS.Properties.Settings.Default.size = 2;
        Board board = new Board();
        MyShisenWindow.HighScore hs = new MyShisenWindow.HighScore();

        hs.seconds = 300;
        Assert.Equal(447, board.getScore(hs));

        hs.seconds = 0;
        Assert.Equal(0, board.getScore(hs));

        ShisenCS.Properties.Settings.Default.size = 9;
        hs.seconds = 300;
        Assert.Equal(0, board.getScore(hs));
        ShisenCS.Properties.Settings.Default.size = 2;
    }
}
